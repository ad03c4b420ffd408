/*
 * Matches a NetworkState against the rule file: the first fingerprint, in file order, whose rules
 * all hold. Each network test fails, never throws, on a missing argument, a malformed value, an
 * error or a time-out.
 */
#nullable enable
using ValleTra.CIDR;
using ValleTra.Types;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ValleTra.RulesEngine
{
    internal class RulesEngine
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = Timeout };

        /// <summary>
        /// Returns the first fingerprint whose rules all hold, or null when none does.
        /// </summary>
        public async Task<Fingerprint?> Check(NetworkState networkState, FingerprintFile fingerprintFile)
        {
            foreach (var fingerprint in fingerprintFile.Fingerprints ?? [])
            {
                if (await AllHold(networkState, fingerprint.Rules))
                    return fingerprint;
            }
            return null;
        }

        private static async Task<bool> AllHold(NetworkState state, List<FingerprintRule>? rules)
        {
            foreach (var rule in rules ?? [])
            {
                if (!await Holds(state, rule))
                    return false;
            }
            return true;
        }

        private static async Task<bool> Holds(NetworkState state, FingerprintRule rule)
        {
            foreach (var condition in rule.Conditions ?? [])
            {
                if (!await Holds(state, condition))
                    return false;
            }
            return true;
        }

        private static async Task<bool> Holds(NetworkState state, FingerprintCondition condition)
        {
            if (condition.Type == FingerprintConditionType.Or)
            {
                foreach (var rule in condition.Rules ?? [])
                {
                    if (await Holds(state, rule))
                        return !condition.Inverted;
                }
                return condition.Inverted;
            }
            return await Passes(state, condition) != condition.Inverted && await AllHold(state, condition.Rules);
        }

        /// <summary>
        /// Runs the condition's network test; false on any failure.
        /// </summary>
        private static async Task<bool> Passes(NetworkState state, FingerprintCondition condition)
        {
            try
            {
                return condition.Type switch
                {
                    FingerprintConditionType.InternalIp =>
                        Range(condition) is { } range && state.GetIPV4Addresses().Any(range.IsIn),
                    FingerprintConditionType.ExternalIp =>
                        Range(condition) is { } range && Argument(condition, FingerprintConditionArgumentName.Url) is { } url &&
                        IPAddress.TryParse((await _httpClient.GetStringAsync(url)).Trim(), out var address) && range.IsIn(address),
                    FingerprintConditionType.Ping =>
                        Argument(condition, FingerprintConditionArgumentName.Address) is { } address && await Answers(address),
                    FingerprintConditionType.WebContent =>
                        Argument(condition, FingerprintConditionArgumentName.Url) is { } url &&
                        Argument(condition, FingerprintConditionArgumentName.Match) is { } match &&
                        (await _httpClient.GetStringAsync(url)).Contains(match),
                    FingerprintConditionType.TcpConnection =>
                        Argument(condition, FingerprintConditionArgumentName.HostPort) is { } hostport && await Connects(hostport),
                    _ => false,
                };
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string? Argument(FingerprintCondition condition, string name) =>
            condition.Arguments?.Find(a => a.Name == name).Value;

        private static ICIDR? Range(FingerprintCondition condition) =>
            CIDRRange.TryParse(Argument(condition, FingerprintConditionArgumentName.CidrRange), out var range) ? range : null;

        private static async Task<bool> Answers(string address)
        {
            using var ping = new Ping();
            return (await ping.SendPingAsync(address, (int)Timeout.TotalMilliseconds)).Status == IPStatus.Success;
        }

        private static async Task<bool> Connects(string hostport)
        {
            var colon = hostport.LastIndexOf(':');
            if (colon <= 0 || !int.TryParse(hostport[(colon + 1)..], out var port))
                return false;
            using var client = new TcpClient();
            using var cancellation = new CancellationTokenSource(Timeout);
            await client.ConnectAsync(hostport[..colon], port, cancellation.Token);
            return true;
        }
    }
}
