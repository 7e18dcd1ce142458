using MessagePack;
using VelteDor.Shared.World;

namespace VelteDor.Shared.Protocol.Messages;

/// <summary>
/// Client asks the server to fire a configured qualified trigger near its ship.
/// Server validates the player's eligibility, the cooldown, and the ship's distance
/// to the trigger's anchor before spawning + (optionally) starting a combat clock.
/// </summary>
[MessagePackObject]
public class SpawnTriggerFiredRequest
{
    [Key(0)] public string  TriggerId      { get; set; } = string.Empty;
    /// <summary>
    /// If the client never sets PlayerPosition, the default WorldPos is sent. The server measures
    /// distance to the trigger's anchor from this value.
    /// </summary>
    [Key(1)] public WorldPos PlayerPosition { get; set; } = default;
}

/// <summary>
/// The reply carries TriggerId so a client with several triggers in flight can match each reply to
/// its request.
/// </summary>
[MessagePackObject]
public class SpawnTriggerFiredResponse
{
    [Key(0)] public bool   Success            { get; set; }
    [Key(1)] public string TriggerId          { get; set; } = string.Empty;
    [Key(2)] public string Error              { get; set; } = string.Empty;
    /// <summary>Server's wall-clock time after which the squad's combat window may end.</summary>
    [Key(3)] public long   ActiveUntilUtcMs   { get; set; }
    /// <summary>EntityId assigned to the spawned world object (0 if cache miss).</summary>
    [Key(4)] public int    SpawnedEntityId    { get; set; }
}
