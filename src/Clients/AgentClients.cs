/*
 * Clients for the backend calls made once the agent has its ids. Each request carries the agent,
 * project and instance ids as headers and a JSON body; a status that is not a success throws
 * HttpRequestException.
 */
using System.Net.Http.Json;
using ValleTra.Types;

namespace ValleTra.Clients;

internal abstract class AgentClient
{
    /// <summary>
    /// One connection pool for the whole process; requests carry their own headers.
    /// </summary>
    internal static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

    private readonly string _baseUri;
    private readonly string _agentId;
    private readonly string _projectId;
    private readonly string _instanceId;

    protected AgentClient(string baseUri, string agentId, string projectId, string instanceId)
    {
        _baseUri = baseUri;
        _agentId = agentId;
        _projectId = projectId;
        _instanceId = instanceId;
    }

    protected async Task<HttpResponseMessage> Post<T>(string path, T body)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{_baseUri}/{path}")
        {
            Content = JsonContent.Create(body),
        };
        request.Headers.Add("x-valletra-agentid", _agentId);
        request.Headers.Add("x-valletra-projectid", _projectId);
        request.Headers.Add("x-valletra-instanceid", _instanceId);
        var response = await Http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return response;
    }
}

internal class CheckinClient : AgentClient
{
    public CheckinClient(string endpoint, string agentId, string projectId, string instanceId)
        : base(endpoint, agentId, projectId, instanceId) { }

    public async Task<CheckInResponse> SendCheckIn(string agentVersion, int fingerprintVersion, bool requestNewUrl, string user)
    {
        var response = await Post("checkin", new CheckInRequest
        {
            AgentVersion = agentVersion,
            FingerprintVersion = fingerprintVersion,
            RequestNewUrl = requestNewUrl,
            LocalUsername = user,
        });
        return await response.Content.ReadFromJsonAsync<CheckInResponse>();
    }
}

internal class PresenceClient : AgentClient
{
    public PresenceClient(string endpoint, string agentId, string projectId, string instanceId)
        : base(endpoint, agentId, projectId, instanceId) { }

    /// <summary>
    /// The agent id travels in the headers; the body names the place and the serials.
    /// </summary>
    public async Task SendPresence(string agentId, LocationPoint? locationPoint, string? fingerprintId,
        string[] serialNumbers, DateTime timestamp, int fingerprintVersion)
    {
        await Post("presence", new PresenceRequest
        {
            LocationPoint = locationPoint,
            FingerprintId = fingerprintId,
            SerialNumbers = serialNumbers,
            Timestamp = timestamp,
            FingerprintVersion = fingerprintVersion,
        });
    }
}

internal class RegistrationCompletionClient : AgentClient
{
    public RegistrationCompletionClient(string baseUri, string agentId, string projectId, string instanceId)
        : base(baseUri, agentId, projectId, instanceId) { }

    public async Task SendRegistrationCompletion(string agentId, string nonce)
    {
        await Post("registration/complete", new RegistrationCompletionRequest { Nonce = nonce });
    }
}

internal class LoggingClient : AgentClient
{
    public LoggingClient(string baseUri, string agentId, string projectId, string instanceId)
        : base(baseUri, agentId, projectId, instanceId) { }

    public async Task Log(AgentLoggingRequest request)
    {
        await Post("logs", request);
    }
}
