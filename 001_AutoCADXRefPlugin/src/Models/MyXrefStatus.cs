/*
 * Lists x-ref resolution states; NotAnXref is zero and so the default.
 */
namespace ElviDor.Models
{
    public enum MyXrefStatus
    {
        NotAnXref, Resolved, Unloaded, Unreferenced, FileNotFound, Unresolved
    }
}
