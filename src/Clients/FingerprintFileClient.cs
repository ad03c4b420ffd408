using System.Net.Http.Json;
using ValleTra.Types;

namespace ValleTra.Clients;

/// <summary>
/// Downloads the rule file from the link that check-in hands out.
/// </summary>
internal static class FingerprintFileClient
{
    /// <summary>
    /// Null on any failure (a refused or expired link, no network, a malformed file), so the
    /// caller keeps the file it has.
    /// </summary>
    public static async Task<FingerprintFile?> Fetch(string url)
    {
        try
        {
            return await AgentClient.Http.GetFromJsonAsync<FingerprintFile>(url);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
