using MessagePack;

namespace VelteDor.Shared.Protocol.Messages;

/// <summary>
/// A droid's fixed-duration journey. UTC epoch ms so every client derives the
/// animation from wall clock.
/// </summary>
[MessagePackObject]
public class DroidTripEvent
{
    [Key(0)] public int CityId { get; set; }
    [Key(1)] public string DroneStackId { get; set; } = string.Empty;
    [Key(2)] public string Label { get; set; } = string.Empty;     // drone stack name - the 3D name tag
    [Key(3)] public string FromKey { get; set; } = string.Empty;
    [Key(4)] public string ToKey { get; set; } = string.Empty;
    /// <summary>
    /// Start time in UTC epoch ms; the position is derived from (now - StartMs) / DurationMs,
    /// clamped to the range 0 to 1.
    /// </summary>
    [Key(5)] public long StartMs { get; set; }
    [Key(6)] public int DurationMs { get; set; }
    [Key(7)] public bool Carrying { get; set; }                    // crate visible during the round trip
    [Key(8)] public bool Enters { get; set; }                      // enter the destination unit, else turn around there
    /// <summary>
    /// When this is true the other fields can be ignored; the trip should be removed for the given
    /// DroneStackId.
    /// </summary>
    [Key(9)] public bool Gone { get; set; }                        // trip vanished; clients hide it
}

/// <summary>Crates shown on each city platform, as parallel arrays.</summary>
[MessagePackObject]
public class PlatformCratesEvent
{
    [Key(0)] public int CityId { get; set; }
    [Key(1)] public string[] PlatformKeys { get; set; } = System.Array.Empty<string>();
    /// <summary>
    /// Parallel to PlatformKeys, with one int bit mask of crates per platform.
    /// </summary>
    [Key(2)] public int[] CrateMasks { get; set; } = System.Array.Empty<int>();
}
