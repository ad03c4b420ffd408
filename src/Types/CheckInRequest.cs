/*
 * Defines the JSON bodies of a check-in call. The request reports the fingerprint version, agent
 * version and local user, and can ask for a new URL. The response can return a fingerprint file
 * URL with an expiry and a debug flag and a serial-reporting flag.
 */
#nullable enable
using System.Text.Json.Serialization;

namespace ValleTra.Types
{
    internal struct CheckInRequest
    {
        [JsonPropertyName("fingerprintVersion")]
        public int FingerprintVersion { get; set; }

        [JsonPropertyName("agentVersion")]
        public string? AgentVersion { get; set; }

        [JsonPropertyName("requestNewUrl")]
        public bool RequestNewUrl { get; set; }

        [JsonPropertyName("localUsername")]
        public string? LocalUsername { get; set; }
    }

    internal struct CheckInResponse
    {
        [JsonPropertyName("fingerprintFileUrl")]
        public string? FingerprintFileUrl { get; set; }

        /// <summary>
        /// Null when the field is absent or null in the JSON.
        /// </summary>
        [JsonPropertyName("urlExpiresAt")]
        public int? UrlExpiresAt { get; set; }

        [JsonPropertyName("enableDebug")]
        public bool EnableDebug { get; set; }

        /// <summary>
        /// Nullable, unlike EnableDebug, so an absent field stays null and can be told apart from
        /// false.
        /// </summary>
        [JsonPropertyName("reportSerials")]
        public bool? ReportSerials { get; set; }
    }
}
