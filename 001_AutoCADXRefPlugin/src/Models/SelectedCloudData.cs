/*
 * Plain holder of four strings: a protocol and three URL values.
 */
namespace ElviDor.Models
{
    public class SelectedCloudData
    {
        public string Protocol { get; set; }
        public string AdoddleUrl { get; set; }
        public string CollabUrl { get; set; }
        public string DownloadUrl { get; set; }
    }
}
