/*
 * Memberless type used as the value type in one custom-object list callback.
 */
namespace ElviDor.Models
{
    public class UpdateComponentDataObj
    {
    }
}
