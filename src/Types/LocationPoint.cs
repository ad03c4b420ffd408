#nullable enable
using System.Text.Json.Serialization;
namespace ValleTra.Types
{

  /// <summary>
  /// Only LocationId is required; level, zone and place may be absent from the JSON.
  /// </summary>
  public struct LocationPoint
  {
    /// <summary>
    /// LocationId
    /// </summary>
    [JsonPropertyName("locationId")]
    public required string LocationId { get; set; }
    
    /// <summary>
    /// LevelId
    /// </summary>
    [JsonPropertyName("levelId")]
    public string LevelId { get; set; }
    
    /// <summary>
    /// ZoneID
    /// </summary>
    [JsonPropertyName("zoneId")]
    public string ZoneId { get; set; }

    /// <summary>
    /// PlaceId
    /// </summary>
    [JsonPropertyName("placeId")]
    public string PlaceId { get; set; }
  }
}
