/*
 * Holds the one BufferedLogger of the process. Its delegates read the endpoint from config.plist and
 * the agent, project and instance ids from Agent at each flush, so lines logged before
 * registration are sent once the ids exist.
 */
using ValleTra.Clients;
using ValleTra.Configuration;

namespace ValleTra.Logging;

public static class LoggerProvider
{
    public static BufferedLogger Instance { get; } = new BufferedLogger(
        ReadEndpoint,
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
