using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VelteDor.Data.Entities;

/// <summary>
/// Persisted world-placed object that is not a player slot or ship hull
/// (e.g. NPC pilots, asteroids, stations). Each runtime instance reads these rows at startup and
/// applies overrides on top of <c>PolicedDevelopmentRegion</c> spawn data for the same
/// <see cref="EntityId"/>. Additional persisted spawns may use ids above the boot-time
/// entity range when the game server spawns matching gizmos.
/// </summary>
[Table("world_spawned_entities")]
public class WorldSpawnedEntity
{
    /// <summary>
    /// Stable world unit id (a boot-time spawned-object id, or any higher id for runtime-created
    /// spawned entities).
    /// </summary>
    [Key]
    public int EntityId { get; set; }

    /// <summary>
    /// Registry template id (e.g. <c>ST-FT</c>, <c>POL-PAT</c>, <c>PIR-KTH</c>,
    /// <c>PLAN-CURSED03</c>, <c>NPC-SPCC-SH</c>, <c>NPC-SPCC-RN</c>, <c>AST-IMC03</c>);
    /// must match the runtime spawn's template <c>ID</c>.
    /// </summary>
    [MaxLength(12)]
    public string TemplateId { get; set; } = string.Empty;

    /// <summary>
    /// Star system id (SP_SYS01 = 1). Used to filter which spawned objects
    /// each world instance loads and to create missing runtime objects.
    /// </summary>
    public int SectorId { get; set; }

    /// <summary>
    /// When this row was first written (persisted spawn creation).
    /// </summary>
    public DateTime SpawnedAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Player entity id that caused this spawn to be persisted. Must be greater than
    /// <c>100</c> when set (reserved ids 0-100 are not valid spawners).
    /// </summary>
    public int SpawnedByPlayerId { get; set; }

    /// <summary>
    /// Optional UTC deadline for timed removal even if the unit is destroyed.
    /// </summary>
    public DateTime? DespawnAtUtc { get; set; }

    /// <summary>
    /// Editor respawn cooldown in seconds stored on the persisted row.
    /// </summary>
    public float RespawnDelaySeconds { get; set; }

    /// <summary>
    /// Origin gizmo position X (same meters as <c>PolicedDevelopmentRegion.RegionPosition</c>).
    /// </summary>
    public float OriginPosX { get; set; }

    /// <summary>Origin gizmo position Y.</summary>
    public float OriginPosY { get; set; }

    /// <summary>Origin gizmo position Z.</summary>
    public float OriginPosZ { get; set; }

    /// <summary>Origin gizmo axial cell X (Hecs-style integer).</summary>
    public long OriginCellX { get; set; }

    /// <summary>Origin gizmo axial cell Y.</summary>
    public long OriginCellY { get; set; }

    /// <summary>Origin gizmo axial cell Z.</summary>
    public long OriginCellZ { get; set; }

    /// <summary>Absolute position X written by the editor when a spawned object is placed.</summary>
    public float PosX { get; set; }

    /// <summary>Absolute position Y.</summary>
    public float PosY { get; set; }

    /// <summary>Absolute position Z.</summary>
    public float PosZ { get; set; }

    /// <summary>Absolute axial cell X for the editor-written spawn position.</summary>
    public long CellX { get; set; }

    /// <summary>Absolute axial cell Y for the editor-written spawn position.</summary>
    public long CellY { get; set; }

    /// <summary>Absolute axial cell Z for the editor-written spawn position.</summary>
    public long CellZ { get; set; }

    /// <summary>Linear velocity X written by the editor when a spawned object is placed.</summary>
    public float VelX { get; set; }

    /// <summary>Linear velocity Y written by the editor.</summary>
    public float VelY { get; set; }

    /// <summary>Linear velocity Z written by the editor.</summary>
    public float VelZ { get; set; }

    /// <summary>Quaternion rotation X written by the editor.</summary>
    public float RotX { get; set; }

    /// <summary>Quaternion rotation Y written by the editor.</summary>
    public float RotY { get; set; }

    /// <summary>Quaternion rotation Z written by the editor.</summary>
    public float RotZ { get; set; }

    /// <summary>Quaternion rotation W written by the editor; defaults to identity until authored.</summary>
    public float RotW { get; set; } = 1F;

    /// <summary>Maximum structure written by the editor when a spawned object is placed.</summary>
    public float StructureMax { get; set; }

    /// <summary>Current structure written by the editor when a spawned object is placed.</summary>
    public float StructureCurrent { get; set; }

    /// <summary>Maximum shields written by the editor.</summary>
    public float ShieldMax { get; set; }

    /// <summary>Current shields written by the editor.</summary>
    public float ShieldCurrent { get; set; }

    /// <summary>Optional editor-assigned drop-table id for a spawned NPC.</summary>
    [MaxLength(9)]
    public string? DropTableId { get; set; }

    /// <summary>JSON data for editor-created ship DNA, including weapons and modules.</summary>
    public string? ShipDna { get; set; }

    /// <summary>UTC moment when the instance is currently scheduled to spawn again after a destroy signal.</summary>
    public DateTime? RespawnAtUtc { get; set; }

    /// <summary>
    /// When <c>false</c>, this spawn is skipped at runtime while the default spawn data
    /// still applies. The row is removed only when
    /// the unit is destroyed (playtest) or the database row is deleted.
    /// </summary>
    public bool IsActive { get; set; } = true;
}
