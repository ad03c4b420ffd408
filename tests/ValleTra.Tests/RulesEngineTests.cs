/*
 * Rules engine tests through Check, against this machine's own interfaces, the stub server and
 * loopback listeners.
 */
#nullable enable
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using ValleTra.Types;
using Xunit;

namespace ValleTra.Tests
{
    /// <summary>
    /// Each theory case puts one condition into a file with a single fingerprint. The test expects
    /// "fp0" back when the condition holds and null when it does not.
    /// </summary>
    public class RulesEngineTests : IClassFixture<AgentServerFixture>
    {
        private const string In = """{"type": "internalIp", "arguments": [{"name": "cidrRange", "value": "127.0.0.0/8"}], "rules": []}""";
        private const string Out = """{"type": "internalIp", "arguments": [{"name": "cidrRange", "value": "240.0.0.0/4"}], "rules": []}""";

        private readonly string _endpoint;

        public RulesEngineTests(AgentServerFixture server) => _endpoint = server.Endpoint;

        /// <summary>
        /// A bare address counts as a single host. A /33 prefix, a missing cidrRange or a hostport
        /// without a port gives false rather than an error. The stub's /ip reports the loopback
        /// caller. "or" holds when any of its rules does, and a rule holds only when all its
        /// conditions do. Rules nested under a condition must hold as well, and "inverted" flips
        /// the result.
        /// </summary>
        [Theory]
        [InlineData(In, true)]
        [InlineData(Out, false)]
        [InlineData("""{"type": "internalIp", "arguments": [{"name": "cidrRange", "value": "127.0.0.1"}], "rules": []}""", true)]
        [InlineData("""{"type": "internalIp", "arguments": [{"name": "cidrRange", "value": "127.0.0.2"}], "rules": []}""", false)]
        [InlineData("""{"type": "internalIp", "arguments": [{"name": "cidrRange", "value": "127.0.0.0/33"}], "rules": []}""", false)]
        [InlineData("""{"type": "internalIp", "rules": []}""", false)]
        [InlineData("""{"type": "externalIp", "arguments": [{"name": "url", "value": "{endpoint}/ip"}, {"name": "cidrRange", "value": "127.0.0.0/8"}], "rules": []}""", true)]
        [InlineData("""{"type": "externalIp", "arguments": [{"name": "url", "value": "{endpoint}/ip"}, {"name": "cidrRange", "value": "10.0.0.0/8"}], "rules": []}""", false)]
        [InlineData("""{"type": "webContent", "arguments": [{"name": "url", "value": "{endpoint}/ip"}, {"name": "match", "value": "127.0.0.1"}], "rules": []}""", true)]
        [InlineData("""{"type": "webContent", "arguments": [{"name": "url", "value": "{endpoint}/ip"}, {"name": "match", "value": "10.0.0.1"}], "rules": []}""", false)]
        [InlineData("""{"type": "webContent", "arguments": [{"name": "url", "value": "{endpoint}/missing"}, {"name": "match", "value": ""}], "rules": []}""", false)]
        [InlineData("""{"type": "ping", "arguments": [{"name": "address", "value": "127.0.0.1"}], "rules": []}""", true)]
        [InlineData("""{"type": "tcpConnection", "arguments": [{"name": "hostport", "value": "127.0.0.1:{open}"}], "rules": []}""", true)]
        [InlineData("""{"type": "tcpConnection", "arguments": [{"name": "hostport", "value": "127.0.0.1:{closed}"}], "rules": []}""", false)]
        [InlineData("""{"type": "tcpConnection", "arguments": [{"name": "hostport", "value": "127.0.0.1"}], "rules": []}""", false)]
        [InlineData("""{"type": "internalIp", "arguments": [{"name": "cidrRange", "value": "240.0.0.0/4"}], "inverted": true, "rules": []}""", true)]
        [InlineData($$"""{"type": "or", "rules": [{"conditions": [{{Out}}]}, {"conditions": [{{In}}]}]}""", true)]
        [InlineData($$"""{"type": "or", "rules": [{"conditions": [{{In}}, {{Out}}]}]}""", false)]
        [InlineData($$"""{"type": "or", "inverted": true, "rules": [{"conditions": [{{In}}]}]}""", false)]
        [InlineData($$"""{"type": "internalIp", "arguments": [{"name": "cidrRange", "value": "127.0.0.0/8"}], "rules": [{"conditions": [{{In}}]}]}""", true)]
        [InlineData($$"""{"type": "internalIp", "arguments": [{"name": "cidrRange", "value": "127.0.0.0/8"}], "rules": [{"conditions": [{{Out}}]}]}""", false)]
        public async Task ConditionHoldsOnlyWhenItsTestPasses(string condition, bool holds)
        {
            // The open listener accepts connections for the whole test. The closed one is started
            // only to get a free port and is then stopped, so nothing listens on that port.
            using var open = new TcpListener(IPAddress.Loopback, 0);
            open.Start();
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            closed.Stop();
            // The placeholders are filled in here because the endpoint and both ports are known
            // only at run time.
            condition = condition.Replace("{endpoint}", _endpoint)
                .Replace("{open}", ((IPEndPoint)open.LocalEndpoint).Port.ToString())
                .Replace("{closed}", ((IPEndPoint)closed.LocalEndpoint).Port.ToString());

            Assert.Equal(holds ? "fp0" : null, await Match(condition));
        }

        [Fact]
        public async Task FirstMatchingFingerprintWinsAndNoMatchGivesNull()
        {
            // fp0 fails while fp1 and fp2 both hold, and the first one in file order is returned.
            Assert.Equal("fp1", await Match(Out, In, In));
            Assert.Null(await Match(Out, Out));
        }

        /// <summary>
        /// Checks a file of fingerprints fp0, fp1, ..., each with one rule of one of the conditions,
        /// against this machine's interfaces.
        /// </summary>
        private static async Task<string?> Match(params string[] conditions)
        {
            // Each condition's index in the list gives its fingerprint id, so the first condition
            // becomes "fp0".
            var fingerprints = conditions.Select((condition, i) =>
                $$"""{"fingerprintId": "fp{{i}}", "name": "n", "locationPoint": {"locationId": "l"}, "rules": [{"conditions": [{{condition}}]}]}""");
            var file = JsonSerializer.Deserialize<FingerprintFile>(
                $$"""{"fingerprintVersion": 1, "createdAt": "2026-01-01T00:00:00Z", "fingerprints": [{{string.Join(", ", fingerprints)}}]}""");
            // The check runs against this machine's real interfaces, not against mocked data.
            var state = new NetworkState(NetworkInterface.GetAllNetworkInterfaces());
            // Check gives null when no fingerprint matches, and the null-conditional operator
            // carries that null through.
            return (await new RulesEngine.RulesEngine().Check(state, file))?.FingerprintId;
        }
    }
}
