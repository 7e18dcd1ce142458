using MessagePack;

namespace VelteDor.Shared.Protocol.Messages;

/// <summary>GM → Server: place a structure prefab in the GM's sector.</summary>
[MessagePackObject]
public class GmStructureSpawnRequest
{
    [Key(0)] public string PrefabName { get; set; } = string.Empty;
    [Key(1)] public World.WorldPos Position { get; set; }
    /// <summary>Must be above 0; shields may be 0.</summary>
    [Key(2)] public float StructureHp { get; set; }
    [Key(3)] public float ShieldHp { get; set; }
    /// <summary>Resistances are fractions, clamped to 0..1 by the server.</summary>
    [Key(4)] public float ResistancePem { get; set; }
    [Key(5)] public float ResistanceKinetic { get; set; }
    [Key(6)] public float ResistanceHeat { get; set; }
    /// <summary>0 or less means the structure never despawns on a timer.</summary>
    [Key(7)] public float DespawnTimeSeconds { get; set; }
    [Key(8)] public bool RespawnOnDestroy { get; set; }
    [Key(9)] public float RespawnDelaySeconds { get; set; }
    /// <summary>Empty leaves the prefab's drop table as it is.</summary>
    [Key(10)] public string DropTableId { get; set; } = string.Empty;
}

[MessagePackObject]
public class GmStructureSpawnResponse
{
    [Key(0)] public bool Success { get; set; }
    [Key(1)] public bool Denied { get; set; }
    [Key(2)] public string Error { get; set; } = string.Empty;
    [Key(3)] public int EntityId { get; set; }
}

[MessagePackObject]
public class GmStructureDespawnRequest
{
    [Key(0)] public int EntityId { get; set; }
}

[MessagePackObject]
public class GmStructureDespawnResponse
{
    [Key(0)] public bool Success { get; set; }
    [Key(1)] public bool Denied { get; set; }
    [Key(2)] public string Error { get; set; } = string.Empty;
}
