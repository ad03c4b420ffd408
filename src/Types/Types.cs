/*
 * Shared enums for peripherals, log levels, device types and fingerprint rule conditions; each
 * serialized member carries a JsonStringEnumMemberName giving its lowercase or camelCase spelling.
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
        [JsonStringEnumMemberName("debug")]
        debug,
        [JsonStringEnumMemberName("info")]
        info,
        /// <summary>
        /// Its JSON spelling is "warn", not the member name.
        /// </summary>
        [JsonStringEnumMemberName("warn")]
        warning,
        [JsonStringEnumMemberName("error")]
        error,
    }

    public enum AgentDeviceType
    {
        [JsonStringEnumMemberName("mac")]
        mac,
        [JsonStringEnumMemberName("windows")]
        windows,
    }

    /// <summary>
    /// Kinds of network test a fingerprint rule can apply, plus Or.
    /// </summary>
    enum FingerprintConditionType { 
        [JsonStringEnumMemberName("internalIp")]
        InternalIp,
        [JsonStringEnumMemberName("externalIp")]
        ExternalIp,
        [JsonStringEnumMemberName("ping")]
        Ping,
        [JsonStringEnumMemberName("webContent")]
        WebContent,
        [JsonStringEnumMemberName("tcpConnection")]
        TcpConnection,
        [JsonStringEnumMemberName("or")]
        Or,
    }
}
