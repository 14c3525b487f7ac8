/*
 * Four strings that GetUspBasedOnSessionID's parser fills; list-like fields are held as single
 * strings.
 */
namespace ElviDor.Models
{
    public class USPDetail
    {
        public string availableDatacenters { get; set; }
        public string availableCDNTypes { get; set; }
        public string userCDNTypeId { get; set; }
        public string dcExtnExistedList { get; set; }
    }
}
