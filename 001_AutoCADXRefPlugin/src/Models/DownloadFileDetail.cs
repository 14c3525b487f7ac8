/*
 * An empty model class with no members, so it carries no data.
 */
namespace ElviDor.Models
{
    public class DownloadFileDetail
    {
    }
}
