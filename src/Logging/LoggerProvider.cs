/*
 * Holds the one BufferedLogger of the process. Its delegates read the agent, project and instance
 * ids from Agent at each flush, so lines logged before registration are sent once the ids exist;
 * the endpoint is read from config.plist at the first flush only, as the file does not change.
 */
using ValleTra.Clients;
using ValleTra.Configuration;

namespace ValleTra.Logging;

public static class LoggerProvider
{
    private static readonly Lazy<string?> Endpoint = new(ReadEndpoint);

    public static BufferedLogger Instance { get; } = new BufferedLogger(
        () => Endpoint.Value,
        () => Agent.Agent.AgentId,
        () => Agent.Agent.ProjectId,
        () => Agent.Agent.InstanceId);

    /// <summary>
    /// Null when config.plist can't be read, which BufferedLogger takes as nothing to send.
    /// </summary>
    private static string? ReadEndpoint()
    {
        try
        {
            return new ConfigurationHelper().Endpoint;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
