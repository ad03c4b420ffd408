/*
 * Defines the JSON shape of a fingerprint file: a versioned list of named fingerprints, each tied
 * to a location point and holding rules. Each rule holds conditions, and each condition carries
 * its own list of rules, so the structure can nest to any depth. Properties marked required must
 * appear in the JSON, or System.Text.Json throws a JsonException during deserialization.
 */
#nullable enable
using System.Text.Json.Serialization;
using Microsoft.VisualBasic;


namespace ValleTra.Types
{
    internal struct FingerprintFile
    {
        [JsonPropertyName("fingerprintVersion")]
        public required int FingerprintVersion { get; set; }

        [JsonPropertyName("createdAt")]
        public required DateTime CreatedAt { get; set; }

        [JsonPropertyName("fingerprints")]
        public required List<Fingerprint> Fingerprints { get; set; }
    }

    /// <summary>
    /// A named place; it matches when all of its rules hold.
    /// </summary>
    internal struct Fingerprint
    {
        [JsonPropertyName("fingerprintId")]
        public required string FingerprintId { get; set; }

        [JsonPropertyName("name")]
        public required string Name { get; set; }

        [JsonPropertyName("locationPoint")]
        public required LocationPoint LocationPoint { get; set; }

        [JsonPropertyName("rules")]
        public required List<FingerprintRule> Rules { get; set; }
    }

    /// <summary>
    /// Holds when all of its conditions hold.
    /// </summary>
    internal struct FingerprintRule
    {
        [JsonPropertyName("conditions")]
        public required List<FingerprintCondition> Conditions { get; set; }
    }

    internal struct FingerprintConditionArgument
    {
        [JsonPropertyName("name")]
        public required string Name { get; set; }

        [JsonPropertyName("value")]
        public required string Value { get; set; }
    }

    /// <summary>
    /// Condition arguments are matched by these exact, case-sensitive strings against
    /// FingerprintConditionArgument.Name.
    /// </summary>
    internal struct FingerprintConditionArgumentName
    {
        internal static readonly string CidrRange = "cidrRange";
        internal static readonly string Address = "address";
        internal static readonly string Url = "url";
        internal static readonly string Match = "match";
        internal static readonly string HostPort = "hostport";
        internal static readonly string Ping = "ping";
    }

    internal struct FingerprintCondition
    {
        /// <summary>
        /// Reads the enum by member name, and also accepts integer values; a name that matches no
        /// member fails deserialization.
        /// </summary>
        [JsonPropertyName("type")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public FingerprintConditionType Type { get; set; }

        /// <summary>
        /// Null when the JSON omits arguments, so code that reads it must handle null.
        /// </summary>
        [JsonPropertyName("arguments")]
        public List<FingerprintConditionArgument>? Arguments { get; set; }

        /// <summary>
        /// Defaults to false when the field is absent.
        /// </summary>
        [JsonPropertyName("inverted")]
        public bool Inverted { get; set; }

        /// <summary>
        /// Required even on leaf conditions, so each condition object must carry a rules array,
        /// which may be empty.
        /// </summary>
        [JsonPropertyName("rules")]
        public required List<FingerprintRule> Rules { get; set; }
    }
}
