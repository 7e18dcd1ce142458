using MessagePack;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.World;

namespace VelteDor.Shared.Protocol.Messages;

/// <summary>
/// One entity's row in a <see cref="WorldSnapshot"/>: a player, a GM structure or loot box, or an NPC.
/// Fields a kind does not use stay at their defaults.
/// </summary>
[MessagePackObject]
public class EntityState
{
    [Key(0)] public int EntityId { get; set; }
    /// <summary>A NetworkEntityKind value.</summary>
    [Key(1)] public byte EntityType { get; set; }
    [Key(2)] public WorldPos Position { get; set; }
    [Key(3)] public Quatf Rotation { get; set; }
    [Key(4)] public Vec3f Velocity { get; set; }
    /// <summary>Structure scaled to 0..65535 of its maximum.</summary>
    [Key(5)] public ushort Hp { get; set; }
    /// <summary>Shield scaled to 0..65535 of its maximum.</summary>
    [Key(6)] public ushort Shields { get; set; }
    [Key(7)] public EntityFlags Flags { get; set; }

    [Key(8)] public float EnergyCurrentMj { get; set; }
    [Key(9)] public float EnergyCapacityMj { get; set; }
    [Key(10)] public float StructureCurrent { get; set; }
    [Key(11)] public float StructureMax { get; set; }
    [Key(12)] public float ShieldCurrent { get; set; }
    [Key(13)] public float ShieldMax { get; set; }

    /// <summary>Bumped on every volley so the client plays each one once.</summary>
    [Key(14)] public byte WeaponFireSeq { get; set; }
    [Key(15)] public int FireTargetEntityId { get; set; }
    [Key(16)] public int FireAmmoDefId { get; set; }
    [Key(17)] public uint FireHitMask { get; set; }
    [Key(18)] public byte FireShotCount { get; set; }
    [Key(19)] public int[] FireEventTargetIds { get; set; } = System.Array.Empty<int>();
    [Key(20)] public int[] FireEventAmmoIds { get; set; } = System.Array.Empty<int>();
    [Key(21)] public uint[] FireEventHitMasks { get; set; } = System.Array.Empty<uint>();
    [Key(22)] public int[] FireEventModuleIndexCounts { get; set; } = System.Array.Empty<int>();
    [Key(23)] public int[] FireEventModuleIndicesFlat { get; set; } = System.Array.Empty<int>();

    [Key(24)] public float Current_Heat { get; set; }
    [Key(25)] public float Thermal_Capacity { get; set; }
    [Key(26)] public ThermalState ThermalState { get; set; }
    [Key(27)] public float Net_Heat_Rate { get; set; }
    [Key(28)] public float CurrentRadiation { get; set; }
    [Key(29)] public float RadiationCapacity { get; set; }

    [Key(30)] public string PlayerDisplayName { get; set; } = string.Empty;
    /// <summary>The account id as 32 hex digits; empty for guests.</summary>
    [Key(31)] public string PlayerAccountId { get; set; } = string.Empty;

    [Key(32)] public string StructurePrefabName { get; set; } = string.Empty;
    [Key(33)] public string StructureOwnerName { get; set; } = string.Empty;
    [Key(34)] public int LootBoxOwnerPlayerId { get; set; }
    /// <summary>A LootBoxAccessState value.</summary>
    [Key(35)] public byte LootBoxAccessState { get; set; }

    [Key(36)] public string GmEntityTemplateId { get; set; } = string.Empty;
    [Key(37)] public string GmEntityShipDna { get; set; } = string.Empty;
    [Key(38)] public string GmEntityDisplayName { get; set; } = string.Empty;
    [Key(39)] public string FactionDisplayName { get; set; } = string.Empty;
}
