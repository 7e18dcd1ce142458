using MessagePack;
using VelteDor.Shared.DropDestruction;
using VelteDor.Shared.World;

namespace VelteDor.Shared.Protocol.Messages;

/// <summary>
/// LiteMaxShots is a byte, so at most 255 objects per cell. VisibleBoltCap is a ushort, so at most
/// 65535.
/// </summary>
[MessagePackObject]
public class WorldSnapshot
{
    [Key(0)] public int ServerTick { get; set; }
    [Key(1)] public long ServerTimeMsUtc { get; set; }
    [Key(2)] public EntityState[] Entities { get; set; } = System.Array.Empty<EntityState>();
    [Key(3)] public int SequenceNumber { get; set; }

    /// <summary>
    /// True when this snapshot was thinned for a weaker GPU. WorldObjectCache
    /// then prunes client-only projectiles / decorative cosmetic bolts that
    /// are absent from the payload, so renderers are not left frozen.
    /// Default false keeps existing saves and older clients compatible.
    /// </summary>
    [Key(4)] public bool LiteProjectiles { get; set; }

    /// <summary>
    /// Client GPU lite profile: server may emit up to this many objects per
    /// cell per snapshot instead of 1. Default 1 = legacy one-per-cell.
    /// </summary>
    [Key(5)] public byte LiteMaxShots { get; set; } = 1;

    /// <summary>
    /// Per-cell cap for auto-fire WeaponShot bolts in this snapshot.
    /// Runtime broadcasts use AttackTypes.MaxVisibleBoltsPerCell(kind).
    /// </summary>
    [Key(6)] public ushort VisibleBoltCap { get; set; } = 200;
}

[MessagePackObject]
public class WreckAnnounce
{
    [Key(0)] public int      EntityId { get; set; }
    [Key(1)] public int      SectorId { get; set; }
    [Key(2)] public WorldPos Position { get; set; }
    [Key(3)] public float    ShipRadiusM { get; set; }
    /// <summary>
    /// ExpiresInMs and LockedForMs are durations from the moment of sending, not absolute times
    /// like ActiveUntilUtcMs.
    /// </summary>
    [Key(4)] public long     ExpiresInMs { get; set; }
    [Key(5)] public long     LockedForMs { get; set; }
    /// <summary>
    /// Contents starts as an empty array rather than null on a new instance.
    /// </summary>
    [Key(6)] public LootItemStack[] Contents { get; set; } = System.Array.Empty<LootItemStack>();
    [Key(7)] public bool     SalvageStage { get; set; }   // true once killer left range
}
