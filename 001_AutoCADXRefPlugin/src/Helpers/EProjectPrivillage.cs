/*
 * Names privilege values, keeping zero as the unset default.
 */
namespace ElviDor.Helpers
{
    public enum EProjectPrivillage
    {
        Undefined = 0,
        CanPublishxRefs = 137,
    }
}
