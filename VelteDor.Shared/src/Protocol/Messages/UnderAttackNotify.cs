using MessagePack;

namespace VelteDor.Shared.Protocol.Messages;

/// <summary>
/// Server-sent push: one of YOUR SQUAD's members took damage from a real attacker.
/// Unicast from the server, filtered down to squad members of the struck player
/// who are currently within a reasonable range and loaded cells. Client shows a
/// toast only—no audio.
/// </summary>
[MessagePackObject]
public class UnderAttackNotify
{
    /// <summary>PlayerId whose ship was struck. Equal to the receiver for self-hits.</summary>
    [Key(0)] public int    TargetPlayerId { get; set; }
    /// <summary>Server EntityId of the attacker. Lets the client stay on screen while the attacker is in-cell.</summary>
    [Key(1)] public int    AttackerEntityId { get; set; }
    /// <summary>Attacker's display name — set only for PvP (other players). NPCs leave it empty.</summary>
    [Key(2)] public string AttackerName { get; set; } = string.Empty;
}
