#nullable enable
using System.Text.Json.Serialization;

namespace ValleTra.Types
{
    public struct PresenceRequest
    {
        /// <summary>
        /// Which Locationpoint this presence request applies to.
        /// </summary>
        [JsonPropertyName("locationPoint")]
        public LocationPoint? LocationPoint { get; set; }
        
        /// <summary>
        /// The id of the fingerprint that matched to cause this presence request.
        /// </summary>
        [JsonPropertyName("fingerprintId")]
        public string? FingerprintId { get; set; }

        /// <summary>
        /// Serial numbers of peripherals attached since the last presence request.
        /// </summary>
        [JsonPropertyName("serialNumbers")]
        public string[] SerialNumbers { get; set; }
        
        /// <summary>
        /// The time this presence request is being generated
        /// </summary>
        [JsonPropertyName("timestamp")]
        public DateTime Timestamp { get; set; }
        
        /// <summary>
        /// The current version of the active fingerprint file, when this event is generated.
        /// </summary>
        [JsonPropertyName("fingerprintVersion")]
        public int FingerprintVersion { get; set; }
    }
}
