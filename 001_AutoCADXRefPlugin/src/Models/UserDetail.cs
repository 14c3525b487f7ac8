/*
 * Data record for a user: ids, email, session, time zone and the currently selected cloud data.
 */
namespace ElviDor.Models
{
    public class UserDetail
    {
        public string UserId { get; set; }
        public string EmailId { get; set; }
        public string SessionId { get; set; }
        public string TimeZoneId { get; set; }
        public SelectedCloudData CurrentCloudData { get; set; }
    }
}
