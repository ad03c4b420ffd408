/*
 * Checks that the serial number of a newly added monitor reaches the stub server in a presence
 * message while no rule file has been loaded. The test registers an agent and copies its ids into
 * the global settings. It points the agent at the fixture by setting the private _endpoint field,
 * then calls private methods by name through Invoke. If those members are renamed, the test fails
 * at run time and not at compile time.
 */
using System.Reflection;
using ValleTra.Configuration;
using ValleTra.Types;

namespace ValleTra.Tests;

/// <summary>
/// Drives the agent's own presence steps; Start needs the Windows key store, so they are called directly.
/// </summary>
public class AgentTests : IClassFixture<AgentServerFixture>
{
    private readonly AgentServerFixture _server;

    public AgentTests(AgentServerFixture server) => _server = server;

    private static object? Invoke(Agent.Agent agent, string method, object argument) =>
        typeof(Agent.Agent).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(agent, [argument]);

    [Fact]
    public async Task Agent_sends_the_serial_of_a_new_monitor_before_any_rule_file_is_loaded()
    {
        var (agentId, ids) = await _server.Register();
        ObservableSettings.Instance.AgentId = Guid.Parse(agentId);
        ObservableSettings.Instance.ProjectId = ids.ProjectId;
        ObservableSettings.Instance.InstanceId = ids.InstanceId;
        var agent = new Agent.Agent();
        typeof(Agent.Agent).GetField("_endpoint", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(agent, _server.Endpoint);

        agent.MachineState.Peripherals.Add(new PeripheralInformation(PeripheralType.Monitor, "Screen", "SN-7"));
        Invoke(agent, "Process_PeripheralInformation", new List<PeripheralInformation>());
        await (Task)Invoke(agent, "CheckPresence", agent.NetworkMonitor.CurrentNetworkState)!;

        // This test is the only one in its class, so the fixture has recorded exactly this one
        // presence message.
        var received = Assert.Single(_server.State.Presence);
        Assert.Equal("SN-7", received.GetProperty("serialNumbers")[0].GetString());
        // Version 0 is expected because no rule file was loaded.
        Assert.Equal(0, received.GetProperty("fingerprintVersion").GetInt32());
    }
}
