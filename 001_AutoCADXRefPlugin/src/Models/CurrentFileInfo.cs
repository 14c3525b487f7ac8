/*
 * Plain holder describing one file: its name, size in a long, path and two flags.
 */
namespace ElviDor.Models
{
    public class CurrentFileInfo
    {
        public string fileName { get; set; }
        public long fileSize { get; set; }
        public bool disableSecondoryFileToggle { get; set; }
        public bool hasExportUtility { get; set; }
        public string filePath { get; set; }
    }
}
