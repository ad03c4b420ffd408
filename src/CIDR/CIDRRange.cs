/*
 * IPv4 range written as a.b.c.d/n; a bare address counts as /32.
 */
#nullable enable
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace ValleTra.CIDR
{
    public class CIDRRange : ICIDR
    {
        private readonly uint _network;
        private readonly uint _mask;

        private CIDRRange(uint network, uint mask)
        {
            _network = network & mask;
            _mask = mask;
        }

        /// <summary>
        /// Parses a.b.c.d/n or a.b.c.d; false for anything else.
        /// </summary>
        public static bool TryParse(string? value, [NotNullWhen(true)] out CIDRRange? range)
        {
            range = null;
            var parts = value?.Split('/');
            if (parts == null || parts.Length > 2 || parts[0].Count(c => c == '.') != 3 ||
                !IPAddress.TryParse(parts[0], out var address) || address.AddressFamily != AddressFamily.InterNetwork)
                return false;
            var prefix = 32;
            if (parts.Length == 2 && (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out prefix) || prefix > 32))
                return false;
            range = new CIDRRange(ToUInt(address), prefix == 0 ? 0 : uint.MaxValue << (32 - prefix));
            return true;
        }

        public bool IsIn(IPAddress address) =>
            address.AddressFamily == AddressFamily.InterNetwork && (ToUInt(address) & _mask) == _network;

        private static uint ToUInt(IPAddress address)
        {
            var bytes = address.GetAddressBytes();
            return (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
        }
    }
}
