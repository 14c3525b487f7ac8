/*
 * Holds a network reply's status code and description, content type, and body as text and bytes.
 */
namespace ElviDor.Models
{
    public class NetworkResponse
    {
        public int StatusCode { get; set; }
        public string StatusDescription { get; set; }
        public string ContentType { get; set; }
        public string Content { get; set; }
        public byte[] ByteData { get; set; }
    }
}
