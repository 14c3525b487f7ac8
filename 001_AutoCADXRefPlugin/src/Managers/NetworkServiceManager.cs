/*
 * Returns a new ANetworkService on every call; nothing is cached or shared between callers.
 */
using ElviDor.Interfaces;
using ElviDor.Services;

namespace ElviDor.Managers
{
    public class NetworkServiceManager : INetworkServiceManager
    {
        public INetworkService GetNetworkService()
        {
            return new ANetworkService();
        }
    }

}
