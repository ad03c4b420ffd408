/*
 * Exercises each client against a shared stub server: registration completion, check-in with
 * rule-file download, presence, batched logging, and refusal of an unregistered agent. Most tests
 * register a fresh agent through the fixture so they stay apart from the other tests in the class.
 * One test starts its own server with a link lifetime of zero. The assertions read what the server
 * recorded in AgentServerState.
 */
using System.Text.Json;
using ValleTra.Clients;
using ValleTra.Configuration;
using ValleTra.Types;

namespace ValleTra.Tests;

public class ClientTests : IClassFixture<AgentServerFixture>
{
    private readonly AgentServerFixture _server;

    public ClientTests(AgentServerFixture server) => _server = server;

    [Fact]
    public async Task Registration_completes_only_with_the_issued_nonce()
    {
        var agentId = Guid.NewGuid().ToString();
        var payload = await _server.StartRegistration(agentId);
        var client = new RegistrationCompletionClient(_server.Endpoint, agentId, payload.ProjectId, payload.InstanceId);

        // A wrong nonce must fail with HttpRequestException and must leave the agent unregistered.
        // Only then is the issued nonce accepted.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.SendRegistrationCompletion(agentId, "not-the-nonce"));
        Assert.False(_server.State.Registered.ContainsKey(agentId));

        await client.SendRegistrationCompletion(agentId, payload.Nonce);
        Assert.True(_server.State.Registered.ContainsKey(agentId));
    }

    [Fact]
    public async Task Checkin_hands_out_a_link_that_fetches_the_rule_file()
    {
        var (agentId, ids) = await _server.Register();
        var client = new CheckinClient(_server.Endpoint, agentId, ids.ProjectId, ids.InstanceId);

        // This first check-in, with 0 and true, gets a link. The later one, with 1 and false, gets
        // none.
        var response = await client.SendCheckIn("1.0.0", 0, true, "alice");
        // UrlExpiresAt is in Unix seconds, so it is compared against the current time in the same
        // unit.
        Assert.True(response.UrlExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        var file = await FingerprintFileClient.Fetch(response.FingerprintFileUrl!);
        // The ids and their order are those of rules.json beside the test binaries.
        Assert.Equal(["fp-head-office", "fp-this-machine"], file!.Value.Fingerprints.Select(f => f.FingerprintId));
        Assert.Equal(FingerprintConditionType.Or, file.Value.Fingerprints[1].Rules[0].Conditions[1].Type);

        Assert.Null((await client.SendCheckIn("1.0.0", 1, false, "alice")).FingerprintFileUrl);
    }

    [Fact]
    public async Task Fetch_gives_null_for_an_expired_or_unknown_link()
    {
        // This private server is started with "--linkSeconds" "0", so the link it hands out has
        // already expired when it is fetched. It is not the class fixture, so the test starts it
        // and disposes of it here.
        var server = new AgentServerFixture("--linkSeconds", "0");
        await server.InitializeAsync();
        try
        {
            var (agentId, ids) = await server.Register();
            var response = await new CheckinClient(server.Endpoint, agentId, ids.ProjectId, ids.InstanceId)
                .SendCheckIn("1.0.0", 0, true, "alice");
            Assert.Null(await FingerprintFileClient.Fetch(response.FingerprintFileUrl!));
            // The server never issued this token.
            Assert.Null(await FingerprintFileClient.Fetch($"{server.Endpoint}/rules/unknown"));
        }
        finally
        {
            await server.DisposeAsync();
        }
    }

    [Fact]
    public async Task Presence_with_a_fingerprint_and_with_serials_alone_reaches_the_server()
    {
        var (agentId, ids) = await _server.Register();
        var client = new PresenceClient(_server.Endpoint, agentId, ids.ProjectId, ids.InstanceId);

        // The first message has a location and a fingerprint id but no serials. The second has
        // neither, only a serial number.
        await client.SendPresence(agentId, new LocationPoint { LocationId = "loc-1" }, "fp-1", [], DateTime.Now, 2);
        await client.SendPresence(agentId, null, null, ["SN-42"], DateTime.Now, 2);

        var received = _server.State.Presence.ToArray();
        Assert.Equal("loc-1", received[0].GetProperty("locationPoint").GetProperty("locationId").GetString());
        Assert.Equal("fp-1", received[0].GetProperty("fingerprintId").GetString());
        Assert.Equal(JsonValueKind.Null, received[1].GetProperty("locationPoint").ValueKind);
        Assert.Equal("SN-42", received[1].GetProperty("serialNumbers")[0].GetString());
        Assert.Equal(2, received[1].GetProperty("fingerprintVersion").GetInt32());
    }

    [Fact]
    public async Task BufferedLogger_sends_a_batch_and_drops_debug_lines_while_debug_is_off()
    {
        var (agentId, ids) = await _server.Register();
        // The one-hour flush interval means the batch is sent only by the explicit FlushAsync
        // below.
        using var logger = new BufferedLogger(() => _server.Endpoint, () => agentId, () => ids.ProjectId,
            () => ids.InstanceId, flushInterval: TimeSpan.FromHours(1));

        // The debug setting is checked at the moment each line is logged. "kept" is logged while
        // debug is on, and it is still sent after debug is switched off again before the flush.
        ObservableSettings.Instance.DebugEnabled = false;
        logger.Debug("dropped");
        logger.Warning("careful");
        ObservableSettings.Instance.DebugEnabled = true;
        logger.Debug("kept");
        ObservableSettings.Instance.DebugEnabled = false;
        await logger.FlushAsync();

        // Lines arrive in the order they were logged, and a Warning is sent with the level "warn".
        Assert.Equal([("warn", "careful"), ("debug", "kept")], _server.State.Logs.Select(m =>
            (m.GetProperty("logLevel").GetString(), m.GetProperty("message").GetString())));
    }

    [Fact]
    public async Task A_client_of_an_unregistered_agent_is_refused()
    {
        // A random agent id that was never registered, with made-up project and instance ids.
        var client = new CheckinClient(_server.Endpoint, Guid.NewGuid().ToString(), "project", "instance");

        await Assert.ThrowsAsync<HttpRequestException>(() => client.SendCheckIn("1.0.0", 0, true, "alice"));
    }
}
