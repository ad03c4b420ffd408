#nullable enable
using System.Text.Json.Serialization;

namespace ValleTra.Types
{
    /// <summary>
    /// One buffered log line; the level is written as its lowercase name.
    /// </summary>
    public class AgentLoggingMessage
    {
        [JsonPropertyName("logLevel")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public LogLevel LogLevel { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        [JsonPropertyName("timestamp")]
        public DateTime Timestamp { get; set; }
    }

    /// <summary>
    /// A batch of log lines sent by BufferedLogger.
    /// </summary>
    public struct AgentLoggingRequest
    {
        [JsonPropertyName("messages")]
        public AgentLoggingMessage[] Messages { get; set; }

        [JsonPropertyName("agentVersion")]
        public string? AgentVersion { get; set; }
    }
}
