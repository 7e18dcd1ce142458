using MessagePack;
using System;

namespace VelteDor.Shared.Protocol.Messages;

/// <summary>
/// Console Processor saved-script set request. Command sub-op:
/// 0 = LOAD · 1 = SAVE (create if unseen else replace) · 2 = DELETE (by Name).
/// <c>ScriptId</c> is the opaque server id.
/// </summary>
[MessagePackObject]
public class AutomationScriptsRequest
{
    [Key(0)] public string RequestId { get; set; } = string.Empty;
    /// <summary>Sub-op: 0 LOAD, 1 SAVE, 2 DELETE.</summary>
    [Key(1)] public int    Op { get; set; }

    /// <summary>
    /// The server-assigned id, which is opaque to the client and should be echoed back rather than
    /// computed.
    /// </summary>
    [Key(2)] public int    ScriptId { get; set; }
    /// <summary>SAVE/DELETE script name.</summary>
    [Key(3)] public string Name { get; set; } = string.Empty;
    /// <summary>SAVE script text.</summary>
    [Key(4)] public string Text { get; set; } = string.Empty;
    /// <summary>SAVE/DELETE target device key; empty → the console's own processor.</summary>
    [Key(6)] public string DeviceKey { get; set; } = string.Empty;
    /// <summary>Optimistic-concurrency version for text save.</summary>
    [Key(5)] public int    Version { get; set; }
    /// <summary>Explicit overwrite request after a version conflict.</summary>
    [Key(7)] public bool   Replace { get; set; }
    /// <summary>Drone automation is bound to the drone stack; city consoles use DeviceKey.</summary>
    [Key(8)] public string DroneStackId { get; set; } = string.Empty;
}

/// <summary>
/// Load reply: the rail list + active selection, the selected script's text
/// and the inbox queue rows.
/// </summary>
[MessagePackObject]
public class AutomationScriptsResponse
{
    [Key(0)] public string RequestId { get; set; } = string.Empty;
    [Key(1)] public bool Success { get; set; }
    /// <summary>Failure / advisory message.</summary>
    [Key(2)] public string Message { get; set; } = string.Empty;
    /// <summary>
    /// The script set is reported per city even when the request was addressed by device or drone
    /// stack.
    /// </summary>
    [Key(3)] public int CityId { get; set; }
    [Key(4)] public int ActiveScriptId { get; set; }
    /// <summary>
    /// The maximum number of saved scripts the rail may hold.
    /// </summary>
    [Key(5)]  public int    Capacity    { get; set; }
    /// <summary>Parallel rail rows.</summary>
    [Key(6)]  public int[]  ScriptIds   { get; set; } = Array.Empty<int>();
    /// <summary>
    /// Names, Versions, BlockCounts, OffCounts and InvalidCounts line up index-for-index with
    /// ScriptIds, so all six arrays must be the same length and in the same order.
    /// </summary>
    [Key(7)]  public string[] Names     { get; set; } = Array.Empty<string>();
    [Key(8)]  public int[]  Versions    { get; set; } = Array.Empty<int>();
    [Key(9)]  public int[]  BlockCounts { get; set; } = Array.Empty<int>();
    [Key(10)] public int[]  OffCounts   { get; set; } = Array.Empty<int>();
    [Key(11)] public int[]  InvalidCounts { get; set; } = Array.Empty<int>();
    /// <summary>
    /// Identifies which script Text belongs to, which need not be ActiveScriptId.
    /// </summary>
    [Key(12)] public int TextScriptId   { get; set; }
    [Key(13)] public int TextVersion    { get; set; }
    [Key(14)] public string Text        { get; set; } = string.Empty;
    /// <summary>
    /// Set when a SAVE hit a newer Version; the client can resend with Replace set to overwrite it.
    /// </summary>
    [Key(15)] public bool Conflict      { get; set; }
    [Key(16)] public int SlotDisk { get; set; }

    /// <summary>The ScriptRunner's current slot name.</summary>
    [Key(17)] public string SlotScriptName { get; set; } = string.Empty;

    /// <summary>Parallel queue rows for the Inbox page.</summary>
    [Key(18)] public int[] TaskStates   { get; set; } = Array.Empty<int>();
    /// <summary>
    /// TaskPresets through TaskAges are parallel to TaskStates, one index per queued task, and must
    /// all be the same length.
    /// </summary>
    [Key(19)] public string[] TaskPresets { get; set; } = Array.Empty<string>();
    [Key(20)] public string[] TaskTargets { get; set; } = Array.Empty<string>();
    [Key(21)] public string[] TaskMaterials { get; set; } = Array.Empty<string>();
    [Key(22)] public string[] TaskDroids { get; set; } = Array.Empty<string>();
    [Key(23)] public string[] TaskNotes { get; set; } = Array.Empty<string>();
    [Key(24)] public int[] TaskAges { get; set; } = Array.Empty<int>();
}
