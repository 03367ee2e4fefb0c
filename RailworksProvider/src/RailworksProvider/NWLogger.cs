/*
 * NLog logger that also serves as the NetworkComms logger; Shutdown does nothing.
 */
using NLog;
using NetworkCommsDotNet.Tools;

namespace RailworksProvider
{
    class NWLogger : Logger, INetworkCommsDotNetLogger
    {
        public void Shutdown()
        {
        }
    }
}
