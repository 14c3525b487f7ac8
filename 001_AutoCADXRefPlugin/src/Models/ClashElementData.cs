/*
 * Plain holder of six strings for one custom object: instance id, status name, code number, title
 * and two element ids.
 */
namespace ElviDor.Models
{
    public class ClashElementData
    {
        public string CustomObjectInstanceId { get; set; }
        public string StatusName { get; set; }
        public string CustomObjectCodeNumber { get; set; }
        public string Title { get; set; }
        public string Element1Id { get; set; }
        public string Element2Id { get; set; }
    }
}
