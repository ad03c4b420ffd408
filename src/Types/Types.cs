/*
 * Shared enums for peripherals, log levels, device types and fingerprint rule conditions; each
 * serialized member carries a JsonPropertyName giving its lowercase or camelCase spelling.
 */
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Security.Cryptography;

namespace ValleTra.Types
{
    public enum PeripheralType
    {
        Monitor,
        Unknown,
    }

    public enum LogLevel
    {
        [JsonPropertyName("debug")]
        debug,
        [JsonPropertyName("info")]
        info,
        /// <summary>
        /// Its JSON spelling is "warn", not the member name.
        /// </summary>
        [JsonStringEnumMemberName("warn")]
        warning,
        [JsonPropertyName("error")]
        error,
    }

    public enum AgentDeviceType
    {
        [JsonPropertyName("mac")]
        mac,
        [JsonPropertyName("windows")]
        windows,
    }

    /// <summary>
    /// Kinds of network test a fingerprint rule can apply, plus Or.
    /// </summary>
    enum FingerprintConditionType { 
        [JsonPropertyName("internalIp")]
        InternalIp,
        [JsonPropertyName("externalIp")]
        ExternalIp,
        [JsonPropertyName("ping")]
        Ping,
        [JsonPropertyName("webContent")]
        WebContent,
        [JsonPropertyName("tcpConnection")]
        TcpConnection,
        [JsonPropertyName("or")]
        Or,
    }
}
