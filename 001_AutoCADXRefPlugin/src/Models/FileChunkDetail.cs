/*
 * Memberless type that the service's upload callbacks and parameters are typed with.
 */
namespace ElviDor.Models
{
    public class FileChunkDetail
    {
    }
}
