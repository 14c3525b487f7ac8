/*
 * Plain holder of a single integer data-center id.
 */
namespace ElviDor.Models
{
    public class SelectedItem
    {
        public int dataCenterId { get; set; }
    }
}
