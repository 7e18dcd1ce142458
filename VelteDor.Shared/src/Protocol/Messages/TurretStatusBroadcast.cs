using MessagePack;

namespace VelteDor.Shared.Protocol.Messages;

/// <summary>
/// Live turret status per shooter, as parallel arrays.
/// </summary>
[MessagePackObject]
public class TurretStatusBroadcast
{
    [Key(0)] public int[] ShooterIds { get; set; } = System.Array.Empty<int>();
    /// <summary>0 TRACK, 1 LOCK-ON, 2 ON TARGET, 3 RELOAD, 4 OUT OF AMMO,
    /// 5 DAMAGED, 6 COOLING, 7 OUT OF RANGE, 8 IDLE, 9 FROZEN.</summary>
    [Key(1)] public int[] States { get; set; } = System.Array.Empty<int>();
    /// <summary>
    /// Reasons through StructurePercents are parallel to ShooterIds, one index per shooter, and all
    /// the arrays must be the same length.
    /// </summary>
    [Key(2)] public int[] Reasons { get; set; } = System.Array.Empty<int>();
    [Key(3)] public int[] TargetEntityIds { get; set; } = System.Array.Empty<int>();
    [Key(4)] public int[] WeaponDefIds { get; set; } = System.Array.Empty<int>();
    [Key(5)] public int[] AmmoRounds { get; set; } = System.Array.Empty<int>();
    /// <summary>
    /// Ammo volume is sent as a whole number, matching TurretMountsResponse.AmmoCapacityM3.
    /// </summary>
    [Key(6)] public int[] AmmoUsedM3 { get; set; } = System.Array.Empty<int>();
    /// <summary>Structure %, per shooter.</summary>
    [Key(7)] public int[] StructurePercents { get; set; } = System.Array.Empty<int>();
}
