/*
 * One row of the previous x-ref revisions answer: folder, revision, document and parent ids, a
 * revision counter and the file names.
 */
namespace ElviDor.Models
{
    public class XRefRevisionData
    {
        public string FolderID { get; set; }
        public string RevisionID { get; set; }
        public string DocumentID { get; set; }
        public string ImmParentRevId { get; set; }
        public int Revision_Counter { get; set; }
        public string ParentFilename { get; set; }
        public string ParentRevisionId { get; set; }
        public string FileName { get; set; }
    }
}
