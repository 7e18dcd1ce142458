/*
 * Holds the server state of one GM-placed structure: placement and owner, lifecycle timers, pose,
 * structure and shield values, three resistance values and destruction flags. Its lifecycle fields
 * match GmSpawnedEntityRecord, but it adds an owner, per-damage-type resistances and a
 * RespawnOnDestroy flag, and it has no origin, velocity or weapon state.
 */
using VelteDor.Shared.Protocol;
using VelteDor.Shared.World;

namespace VelteDor.Server.Services;

public sealed class GmStructureRecord
{
    public int EntityId { get; init; }

    public string PrefabName { get; init; } = string.Empty;

    public int SectorId { get; init; }

    public Guid? OwnerAccountId { get; init; }

    public string? OwnerName { get; set; }

    public int SpawnedByPlayerId { get; init; }

    public DateTime SpawnedAtUtc { get; init; }

    public DateTime? DespawnAtUtc { get; set; }

    public bool RespawnOnDestroy { get; init; }

    public float RespawnDelaySeconds { get; init; }

    public WorldPos Position { get; set; }

    public Quatf Rotation { get; set; }

    public float StructureMax { get; set; }

    public float StructureCurrent { get; set; }

    public float ShieldMax { get; set; }

    public float ShieldCurrent { get; set; }

    public float ResistancePem { get; init; }

    public float ResistanceKinetic { get; init; }

    public float ResistanceHeat { get; init; }

    public bool IsActive { get; set; }

    public DateTime? RespawnAtUtc { get; set; }

    public bool IsDestructionProcessed { get; set; }

    public readonly object DestructionLock = new();
}
