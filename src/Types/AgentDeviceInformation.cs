#nullable enable
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValleTra.Types
{
    /// <summary>
    /// This is an object that describes a physical device. It's used in Agent Registration.
    /// </summary>
    public struct AgentDeviceInformation
    {
        /// <summary>
        /// Device description / name
        /// </summary>
        [JsonPropertyName("name")]
        public string Name { get; set; }

        /// <summary>
        /// device type.
        /// </summary>
        [JsonPropertyName("deviceType")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public AgentDeviceType DeviceType { get; set; }

        /// <summary>
        /// System local username.         
        /// </summary>
        [JsonPropertyName("localUsername")]
        public string LocalUsername { get; set; }

        /// <summary>
        /// Serial number of the device
        /// </summary>
        [JsonPropertyName("serialNumber")]
        public string SerialNumber { get; set; }
    }

    /// <summary>
    /// Agent state sent alongside device details at registration; LastCheckin is null when none has
    /// happened.
    /// </summary>
    public struct AgentInformation
    {
        [JsonPropertyName("lastCheckin")]
        public DateTime? LastCheckin { get; set; }
        [JsonPropertyName("fingerprintVersion")]
        public int FingerprintVersion { get; set; }
        [JsonPropertyName("agentVersion")]
        public string? AgentVersion { get; set; }
    }
}
