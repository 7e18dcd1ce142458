using System.Collections.Generic;
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages;

/// <summary>
/// Client → server squad command envelope. Actions:
///   "create"      | Name           — new squad, caller becomes leader.
///   "invite"      | TargetPlayerId — leader only, target must be online & free.
///   "payment_request" | TargetAccountId — anyone; asks leader to DM the account.
///   "accept"      | SquadId        — invitee accepts an open invite.
///   "deny"        | SquadId        — invitee declines.
///   "leave"       | —              — member leaves (disbands squad if leader).
///   "kick"        | TargetPlayerId — leader only, removes another member.
///   "disband"     | —              — leader only, breaks up the squad.
/// The server echoes a full squad snapshot in Response, or an error string.
/// </summary>
[MessagePackObject]
public class SquadRequest
{
    /// <summary>
    /// Action is compared as a plain string, so the spellings listed above are part of the wire
    /// contract. Fields an action does not use stay at their defaults.
    /// </summary>
    [Key(0)] public string Action         { get; set; } = string.Empty;
    [Key(1)] public string Name           { get; set; } = string.Empty;
    /// <summary>
    /// TargetPlayerId is the numeric player id. The string TargetAccountId under key 4 is a
    /// different identifier and is used only by "payment_request".
    /// </summary>
    [Key(2)] public int    TargetPlayerId { get; set; }
    [Key(3)] public int    SquadId        { get; set; }
    /// <summary>Authenticated account id of the wallet recipient; used with "payment_request".</summary>
    [Key(4)] public string TargetAccountId { get; set; } = string.Empty;
}

/// <summary>One squadmate snapshot. Distance is computed per-reader so every
/// teammate sees their own personal distance, not a shared midpoint.</summary>
[MessagePackObject]
public class SquadMemberDto
{
    [Key(0)]  public string AccountId         { get; set; } = string.Empty;
    [Key(1)]  public int    PlayerId          { get; set; }
    [Key(2)]  public string Name              { get; set; } = string.Empty;
    [Key(3)]  public float  StructureCurrent  { get; set; }
    [Key(4)]  public float  StructureMax      { get; set; }
    [Key(5)]  public float  ShieldCurrent     { get; set; }
    [Key(6)]  public float  ShieldMax         { get; set; }
    [Key(7)]  public int    SectorId          { get; set; }
    [Key(8)]  public bool   Alive             { get; set; }
    [Key(9)]  public bool   Online            { get; set; }
    /// <summary>
    /// -1 is the default because a real distance is never negative. Treat any negative value as
    /// unknown rather than showing it.
    /// </summary>
    [Key(10)] public float  DistanceMeters    { get; set; } = -1f;
    [Key(11)] public bool   IsLeader          { get; set; }
}

/// <summary>Pending invite the rest of the client can display in UI.</summary>
[MessagePackObject]
public class SquadInviteDto
{
    [Key(0)] public int    SquadId      { get; set; }
    [Key(1)] public string SquadName    { get; set; } = string.Empty;
    [Key(2)] public string InviterName  { get; set; } = string.Empty;
    /// <summary>
    /// The countdown is in whole seconds as of when the packet was built. It goes stale on the
    /// client until a newer snapshot arrives.
    /// </summary>
    [Key(3)] public int    SecondsLeft  { get; set; }
}

/// <summary>Full snapshot — always sent after a successful squad action.</summary>
[MessagePackObject]
public class SquadResponse
{
    [Key(0)] public string                Action     { get; set; } = string.Empty;
    [Key(1)] public bool                  Denied     { get; set; }
    [Key(2)] public string                Error      { get; set; } = string.Empty;
    [Key(3)] public int                   MySquadId  { get; set; }
    [Key(4)] public bool                  IsLeader   { get; set; }
    [Key(5)] public string                SquadName  { get; set; } = string.Empty;
    [Key(6)] public int                   MaxMembers { get; set; }
    /// <summary>
    /// Members and Invites start as empty lists rather than null when a response is constructed.
    /// </summary>
    [Key(7)] public List<SquadMemberDto>  Members    { get; set; } = new();
    [Key(8)] public List<SquadInviteDto>  Invites    { get; set; } = new();
}
