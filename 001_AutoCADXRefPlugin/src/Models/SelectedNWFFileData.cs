/*
 * Plain holder of one source path or URL string.
 */
namespace ElviDor.Models
{
    public class SelectedNWFFileData
    {
        public string SourcePathUrl { get; set; }
    }
}
