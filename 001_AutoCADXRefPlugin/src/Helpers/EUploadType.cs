/*
 * Distinguishes upload kinds, keeping zero as the unset default.
 */
namespace ElviDor.Helpers
{
    public enum EUploadType
    {
        Undefined = 0,
        Attribute = 1,
        Simple = 2,
    }
} 
