/*
 * Two plain data holders: a file name with a revision counter, and a file name with its parent.
 */
namespace AutoCADXRefPlugin
{
  public class XRefRevisionVO
  {
    public string Filename { get; set; }

    public int RevisionCounter { get; set; }
  }

  public class XRefRevisionParentVO
  {
    public string Filename { get; set; }
    public string ParentFilename { get; set; }
  }
}
