/*
 * Plain holder carrying one document's id as a single string.
 */
namespace ElviDor.Models
{
    public class DocumentDeatil
    {
        public string documentId { get; set; }
    }
}
