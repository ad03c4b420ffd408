#nullable enable

using System.Net.Sockets;
using System.Net;
using System.Net.NetworkInformation;

namespace ValleTra.Types
{
    /// <summary>
    /// Snapshot of interfaces at one moment. The list is copied, so later changes to the source
    /// array do not affect it.
    /// </summary>
    public class NetworkState
    {
        /// <summary>
        /// List of network interfaces
        /// </summary>
        public List<NetworkInterface> NetworkInterfaces { get; }

        /// <summary>
        /// Initialize a new instance of NetworkState
        /// </summary>
        /// <param name="interfaces"></param>
        public NetworkState(NetworkInterface[] interfaces)
        {
            this.NetworkInterfaces = new List<NetworkInterface>(interfaces);
        }

        /// <summary>
        /// Enumerate all IPv4 addresses from all interfaces that are up
        /// </summary>
        /// <returns></returns>
        public IEnumerable<IPAddress> GetIPV4Addresses()
        {
            // Evaluated lazily on each enumeration, so interface status and addresses are re-read
            // every time it is iterated. IPv6 and down interfaces are excluded.
            return NetworkInterfaces
                .Where(ni => ni.OperationalStatus == OperationalStatus.Up)
                .SelectMany(ni => ni.GetIPProperties().UnicastAddresses)
                .Where(ip => ip.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(ip => ip.Address);
        }
    }
}
