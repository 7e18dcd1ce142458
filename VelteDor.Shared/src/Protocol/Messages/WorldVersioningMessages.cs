using MessagePack;

namespace VelteDor.Shared.Protocol.Messages;

/// <summary>A version-stamped, reconcilable replacement for one entity's state within a
/// cell. `Kind` and `Payload` reuse the established `DeltaType`/`WorldObjectState` encoding
/// on purpose. `ExpiresUtcMs` is 0 for ordinary changes.</summary>
[MessagePackObject]
public class WorldChangeDto
{
    [Key(0)] public string AddressKey { get; set; } = string.Empty;
    [Key(1)] public int Kind { get; set; }
    /// <summary>
    /// Payload defaults to "{}" rather than empty. A Removed change uses an empty Payload, so the
    /// two cases stay distinguishable.
    /// </summary>
    [Key(2)] public string Payload { get; set; } = "{}";
    /// <summary>
    /// Revision orders changes within a cell. A jump between consecutive revisions is a gap that
    /// calls for a WorldCellResyncRequest.
    /// </summary>
    [Key(3)] public long Revision { get; set; }
    [Key(4)] public long ExpiresUtcMs { get; set; }
}

/// <summary>Joins a set of cells; <c>KnownRevisions</c> names what the client already
/// holds so the server can send deltas instead of resending each cell in full.</summary>
[MessagePackObject]
public class WorldCellSubscribe
{
    /// <summary>
    /// The two arrays must be the same length. For example, keys [a, b] with revisions [5, 0] ask
    /// for changes after 5 for a and a full state for b.
    /// </summary>
    [Key(0)] public string[] CellKeys { get; set; } = System.Array.Empty<string>();

    /// <summary>Parallel to <c>CellKeys</c>; 0 means "I have nothing".</summary>
    [Key(1)] public long[] KnownRevisions { get; set; } = System.Array.Empty<long>();
}

[MessagePackObject]
public class WorldCellUnsubscribe
{
    [Key(0)] public string[] CellKeys { get; set; } = System.Array.Empty<string>();
}

/// <summary>Full state for one cell at a given revision — the fallback when incremental
/// sync cannot be performed (fresh join, or the server's change log was compacted).</summary>
[MessagePackObject]
public class WorldCellState
{
    [Key(0)] public string CellKey { get; set; } = string.Empty;
    [Key(1)] public long Revision { get; set; }
    /// <summary>
    /// Changes holds every entity in the cell at Revision, so the client replaces its copy of the
    /// cell instead of merging.
    /// </summary>
    [Key(2)] public WorldChangeDto[] Changes { get; set; } = System.Array.Empty<WorldChangeDto>();
}

/// <summary>Incremental sync: one committed change. This is also the server to client form.
/// A cleared state is delineated by a change with <c>Kind == WorldDeltaType.Removed</c> and
/// an empty <c>Payload</c>, matching the existing wire convention.</summary>
[MessagePackObject]
public class WorldChangeEvent
{
    [Key(0)] public string CellKey { get; set; } = string.Empty;
    [Key(1)] public WorldChangeDto Change { get; set; } = new();
}

/// <summary>Asks for a resync after a `ResyncRequired` result or a detected revision gap.</summary>
[MessagePackObject]
public class WorldCellResyncRequest
{
    [Key(0)] public string CellKey { get; set; } = string.Empty;
    /// <summary>
    /// HaveRevision is the last revision the client applied, which tells the server where to
    /// resume.
    /// </summary>
    [Key(1)] public long HaveRevision { get; set; }
}
