/*
 * Wire messages for trading between players at a service provider, each encoded by MessagePack
 * under integer keys. A client asks for nearby players for a provider and invites one of them. The
 * invited client gets a notify that names the sender and carries an invite id, and its reply
 * echoes that id with an accept flag; a denied notify goes back to the inviter. Within a session,
 * the state packet reports both offers with their lock and confirm flags. Offer updates, lock
 * toggles, confirms and cancels each carry the session id.
 */
using System;
using System.Collections.Generic;
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages;

[MessagePackObject]
public class TradeNearbyPlayersRequest
{
    [Key(0)] public string ServiceProviderId { get; set; } = string.Empty;
}

[MessagePackObject]
public class TradePlayerDto
{
    [Key(0)] public int PlayerId { get; set; }
    [Key(1)] public string PlayerName { get; set; } = string.Empty;
}

[MessagePackObject]
public class TradeNearbyPlayersResponse
{
    /// <summary>
    /// Players starts as an empty list and Error is nullable, so neither needs setting when unused.
    /// </summary>
    [Key(0)] public List<TradePlayerDto> Players { get; set; } = new();
    [Key(1)] public string? Error { get; set; }
}

[MessagePackObject]
public class TradeInviteRequest
{
    [Key(0)] public string ServiceProviderId { get; set; } = string.Empty;
    [Key(1)] public int TargetPlayerId { get; set; }
    /// <summary>
    /// Invites, offer updates and confirms carry a RequestId; lock toggles and cancels do not.
    /// </summary>
    [Key(2)] public Guid RequestId { get; set; }
}

[MessagePackObject]
public class TradeInviteNotify
{
    /// <summary>
    /// InviteId is the value a TradeInviteReply must return to answer this invite.
    /// </summary>
    [Key(0)] public Guid InviteId { get; set; }
    [Key(1)] public int FromPlayerId { get; set; }
    [Key(2)] public string FromPlayerName { get; set; } = string.Empty;
    [Key(3)] public string ServiceProviderId { get; set; } = string.Empty;
}

[MessagePackObject]
public class TradeInviteReply
{
    [Key(0)] public Guid InviteId { get; set; }
    [Key(1)] public bool Accept { get; set; }
}

/// <summary>Sent to the inviter when the target client has Trade tab closed or the invite is otherwise denied.</summary>
[MessagePackObject]
public class TradeInviteDeniedNotify
{
    [Key(0)] public string TargetPlayerName { get; set; } = string.Empty;
    [Key(1)] public string Message { get; set; } = string.Empty;
}

[MessagePackObject]
public class TradeOfferItemDto
{
    /// <summary>
    /// Offer updates name an item only by StackId; the definition, quantity and tag arrive through
    /// the session state.
    /// </summary>
    [Key(0)] public string StackId { get; set; } = string.Empty;
    [Key(1)] public int DefinitionId { get; set; }
    [Key(2)] public int Quantity { get; set; }
    [Key(3)] public string MetaTag { get; set; } = string.Empty;
}

[MessagePackObject]
public class TradeSessionStatePacket
{
    [Key(0)] public Guid SessionId { get; set; }
    [Key(1)] public int PartnerPlayerId { get; set; }
    [Key(2)] public string PartnerPlayerName { get; set; } = string.Empty;
    /// <summary>
    /// Offers and the lock and confirm flags come in Self and Partner pairs.
    /// </summary>
    [Key(3)] public List<TradeOfferItemDto> SelfOffer { get; set; } = new();
    [Key(4)] public List<TradeOfferItemDto> PartnerOffer { get; set; } = new();
    [Key(5)] public bool SelfLocked { get; set; }
    [Key(6)] public bool PartnerLocked { get; set; }
    [Key(7)] public bool SelfConfirmed { get; set; }
    [Key(8)] public bool PartnerConfirmed { get; set; }
    /// <summary>
    /// Active starts true; EndReason is nullable and stays null until something sets it.
    /// </summary>
    [Key(9)] public bool Active { get; set; } = true;
    [Key(10)] public string? EndReason { get; set; }
}

[MessagePackObject]
public class TradeOfferUpdatePacket
{
    [Key(0)] public Guid SessionId { get; set; }
    [Key(1)] public string StackId { get; set; } = string.Empty;
    [Key(2)] public bool Add { get; set; }
    [Key(3)] public Guid RequestId { get; set; }
}

[MessagePackObject]
public class TradeLockTogglePacket
{
    [Key(0)] public Guid SessionId { get; set; }
    [Key(1)] public bool Locked { get; set; }
}

[MessagePackObject]
public class TradeConfirmPacket
{
    [Key(0)] public Guid SessionId { get; set; }
    [Key(1)] public Guid RequestId { get; set; }
}

[MessagePackObject]
public class TradeCancelPacket
{
    [Key(0)] public Guid SessionId { get; set; }
}
