/*
 * Contract for address ranges: IsIn reports whether an IPAddress falls inside.
 */
using System.Net;

namespace ValleTra.CIDR
{
    public interface ICIDR
    {
        bool IsIn(IPAddress address);
    }
}
