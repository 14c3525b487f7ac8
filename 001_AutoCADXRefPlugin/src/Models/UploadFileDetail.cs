using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElviDor.Models
{
    /// <summary>
    /// A file's upload attributes as the page sends them; every attribute is kept and sent back.
    /// </summary>
    public class UploadFileDetail
    {
        public string projectId { get; set; }
        public string folderId { get; set; }
        public string tempZipFilePath { get; set; }
        public string zipFileName { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> Attributes { get; set; } = new Dictionary<string, JToken>();
    }
}
