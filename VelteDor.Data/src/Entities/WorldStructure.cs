using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VelteDor.Data.Entities;

/// <summary>
/// Persisted player structure/deployable. These rows take precedence over
/// generated world geometry for matching runtime entity ids.
/// </summary>
[Table("world_structures")]
public class WorldStructure
{
    /// <summary>Stable world unit id.</summary>
    [Key]
    public int EntityId { get; set; }

    /// <summary>Prefab / content layer name.</summary>
    [MaxLength(128)]
    public string PrefabName { get; set; } = string.Empty;

    /// <summary>System id that owns this structure.</summary>
    public int SectorId { get; set; }

    /// <summary>Persisted owner account id, when the structure has a stable owner.</summary>
    public Guid? OwnerAccountId { get; set; }

    /// <summary>Player entity id linked to this structure, or <c>0</c> for unowned world structures.</summary>
    public int SpawnedByPlayerId { get; set; }

    /// <summary>UTC timestamp when this structure row was first written.</summary>
    public DateTime SpawnedAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>Optional timed removal deadline.</summary>
    public DateTime? DespawnAtUtc { get; set; }

    /// <summary>Editor flag preserving the prefab respawn-on-destroy setting.</summary>
    public bool RespawnOnDestroy { get; set; }

    /// <summary>Editor respawn cooldown in seconds.</summary>
    public float RespawnDelaySeconds { get; set; }

    /// <summary>Absolute position X.</summary>
    public float PosX { get; set; }

    /// <summary>Absolute position Y.</summary>
    public float PosY { get; set; }

    /// <summary>Absolute position Z.</summary>
    public float PosZ { get; set; }

    /// <summary>Absolute axial cell X.</summary>
    public long CellX { get; set; }

    /// <summary>Absolute axial cell Y.</summary>
    public long CellY { get; set; }

    /// <summary>Absolute axial cell Z.</summary>
    public long CellZ { get; set; }

    /// <summary>Quaternion X.</summary>
    public float RotX { get; set; }

    /// <summary>Quaternion Y.</summary>
    public float RotY { get; set; }

    /// <summary>Quaternion Z.</summary>
    public float RotZ { get; set; }

    /// <summary>Quaternion W; defaults to identity unless persisted.</summary>
    public float RotW { get; set; } = 1F;

    /// <summary>Maximum structure.</summary>
    public float StructureMax { get; set; }

    /// <summary>Current structure.</summary>
    public float StructureCurrent { get; set; }

    /// <summary>Maximum shields.</summary>
    public float ShieldMax { get; set; }

    /// <summary>Current shields.</summary>
    public float ShieldCurrent { get; set; }

    /// <summary>Editor-authored PEM resistance percentage, persisted for generated world validation.</summary>
    public float ResistancePem { get; set; }

    /// <summary>Editor-authored kinetic resistance percentage, persisted for generated world validation.</summary>
    public float ResistanceKinetic { get; set; }

    /// <summary>Editor-authored heat resistance percentage, persisted for generated world validation.</summary>
    public float ResistanceHeat { get; set; }

    /// <summary>Optional editor-authored display name; used for <c>CZ-</c> structures.</summary>
    [MaxLength(48)]
    public string? CustomName { get; set; }

    /// <summary>Optional editor-chosen radar symbol key; null uses codex icon or color fallback.</summary>
    [MaxLength(64)]
    public string? RadarIconKey { get; set; }

    /// <summary>Player-owned structure UTC respawn moment when the instance should spawn again after a destroy signal.</summary>
    public DateTime? RespawnAtUtc { get; set; }

    /// <summary>Editor-authored JSON payload for player-owned structure behavior and production settings.</summary>
    public string? Payload { get; set; }

    /// <summary>
    /// When <c>false</c>, the structure row is kept for audit/history, but runtime skips it until
    /// <see cref="RespawnAtUtc"/> reaches. Player-built rows currently set this on destroy.
    /// </summary>
    public bool IsActive { get; set; } = true;
}
