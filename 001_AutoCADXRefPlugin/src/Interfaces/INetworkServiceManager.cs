/*
 * Hands an INetworkService instance to callers that need HTTP access.
 */
namespace ElviDor.Interfaces
{
    public interface INetworkServiceManager
    {
        INetworkService GetNetworkService();
    }
}
