using MessagePack;

namespace VelteDor.Shared.Protocol.Messages;

/// <summary>
/// Client → server cache of the player's barrel exit points. Rides the
/// client tick together with <see cref="PositionUpdate"/>; the server caches the
/// points per Pid and reads them once per shot at spawn (no per-bullet traffic).
///
/// Two parallel arrays (one entry per barrel): <c>DnaModuleIndices</c> names the
/// ship-DNA module each barrel belongs to and
/// <c>OffsetsFromShip</c> is the exit point relative to the ship origin rotated by the
/// CURRENT ship rotation (so the offset rotates with the ship).
/// </summary>
[MessagePackObject]
public class BarrelExitSync
{
    /// <summary>
    /// Key 1 holds one byte per barrel, so a module index above 255 cannot be sent.
    /// </summary>
    [Key(0)] public int PlayerId { get; set; }
    /// <summary>
    /// OffsetsFromShip must hold exactly 6 entries per entry here; two barrels, for example, means
    /// 2 bytes and 12 floats.
    /// </summary>
    [Key(1)] public byte[] DnaModuleIndices { get; set; } = System.Array.Empty<byte>();
    // 6 floats per barrel — (originX,originY,originZ) then (dirX,dirY,dirZ), ship-local,
    // ROTATION-ONLY (no ship-position term).
    [Key(2)] public float[] OffsetsFromShip { get; set; } = System.Array.Empty<float>();
}
