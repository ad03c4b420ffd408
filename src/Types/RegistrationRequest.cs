/*
 * Defines the JSON bodies of agent registration. The request sends the agent id, a public key, a
 * registration key, and device and agent details. The response returns a payload string whose
 * decoded form carries a secret, project and instance ids and a nonce.
 */
#nullable enable
using System.Text.Json.Serialization;

namespace ValleTra.Types
{
    public struct RegistrationCompletionRequest
    {
        [JsonPropertyName("nonce")]
        public string? Nonce { get; set; }
    }

    public struct RegistrationRequest
    {
        [JsonPropertyName("agentId")]
        public string? AgentId { get; set; }

        [JsonPropertyName("publicKey")]
        public string? PublicKey { get; set; }

        [JsonPropertyName("registrationKey")]
        public string? RegistrationKey { get; set; }

        /// <summary>
        /// This is a struct, so it is always written as a JSON object, with default field values if
        /// nothing was set.
        /// </summary>
        [JsonPropertyName("deviceInformation")]
        public AgentDeviceInformation DeviceInformation { get; set; }

        [JsonPropertyName("agentInformation")]
        public AgentInformation AgentInformation { get; set; }
    }

    public struct RegistrationResponse
    {
        /// <summary>
        /// Kept as an opaque string at this level; it is decoded separately into
        /// RegistrationResponsePayload.
        /// </summary>
        [JsonPropertyName("payload")]
        public string? Payload { get; set; }
    }

    /// <summary>
    /// The decrypted registration payload; the nonce goes back in RegistrationCompletionRequest.
    /// </summary>
    public struct RegistrationResponsePayload
    {
        [JsonPropertyName("secret")]
        public string Secret { get; set; }

        [JsonPropertyName("projectId")]
        public string ProjectId { get; set; }

        [JsonPropertyName("instanceId")]
        public string InstanceId { get; set; }

        [JsonPropertyName("nonce")]
        public string Nonce { get; set; }
    }
}
