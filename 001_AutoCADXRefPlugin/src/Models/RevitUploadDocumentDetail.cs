/*
 * Memberless type: one upload call's result and two other calls' parameter.
 */
namespace ElviDor.Models
{
    public class RevitUploadDocumentDetail
    {
    }
}
