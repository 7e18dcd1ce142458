/*
 * Carries the clan feature's MessagePack traffic: one general ClanRequest, whose string Action
 * selects the operation, and one ClanResponse that can carry a clan, its members, its ranks,
 * search results and an emblem image at once. ClanDto, ClanMemberDto and ClanRankDto are the
 * nested records those lists hold. Timestamps travel as UTC tick counts in long fields.
 */
namespace VelteDor.Shared.Protocol.Messages;

using System.Collections.Generic;
using MessagePack;

[MessagePackObject]
public class ClanRequest
{
    [Key(0)] public string Action { get; set; } = string.Empty;
    [Key(1)] public int ClanId { get; set; }
    [Key(2)] public string Name { get; set; } = string.Empty;
    [Key(3)] public string Tag { get; set; } = string.Empty;
    [Key(4)] public string Text { get; set; } = string.Empty;
    [Key(5)] public string TargetAccountId { get; set; } = string.Empty;
    [Key(6)] public int RankId { get; set; }
    [Key(7)] public int Permissions { get; set; }
    [Key(8)] public int Value { get; set; }
    /// <summary>
    /// Emblem defaults to an empty array instead of null, so a request that sends no image still
    /// has a readable byte payload.
    /// </summary>
    [Key(9)] public byte[] Emblem { get; set; } = System.Array.Empty<byte>();
}

[MessagePackObject]
public class ClanDto
{
    [Key(0)] public int ClanId { get; set; }
    [Key(1)] public string Name { get; set; } = string.Empty;
    [Key(2)] public string Tag { get; set; } = string.Empty;
    [Key(3)] public int JoinPolicy { get; set; }
    [Key(4)] public string Motd { get; set; } = string.Empty;
    [Key(5)] public int EmblemVersion { get; set; }
    [Key(6)] public int MemberCount { get; set; }
    [Key(7)] public string Colours { get; set; } = string.Empty;
    [Key(8)] public long CreatedUtcTicks { get; set; }
}

[MessagePackObject]
public class ClanMemberDto
{
    [Key(0)] public string AccountId { get; set; } = string.Empty;
    [Key(1)] public string Name { get; set; } = string.Empty;
    [Key(2)] public int RankId { get; set; }
    [Key(3)] public long JoinedUtcTicks { get; set; }
    [Key(4)] public bool Online { get; set; }
}

[MessagePackObject]
public class ClanRankDto
{
    [Key(0)] public int RankId { get; set; }
    [Key(1)] public string Name { get; set; } = string.Empty;
    [Key(2)] public int SortOrder { get; set; }
    [Key(3)] public int Permissions { get; set; }
    [Key(4)] public bool IsLeader { get; set; }
}

[MessagePackObject]
public class ClanResponse
{
    /// <summary>
    /// Denied and Error report a refusal; the remaining fields describe the caller's clan state,
    /// with MyRankId and MyPermissions giving its rank and permission value.
    /// </summary>
    [Key(0)] public bool Denied { get; set; }
    [Key(1)] public string Error { get; set; } = string.Empty;
    [Key(2)] public bool ModEnabled { get; set; }
    [Key(3)] public int MaxMembers { get; set; }
    [Key(4)] public int MyClanId { get; set; }
    [Key(5)] public int MyRankId { get; set; }
    [Key(6)] public int MyPermissions { get; set; }
    [Key(7)] public ClanDto? Clan { get; set; }
    [Key(8)] public List<ClanMemberDto> Members { get; set; } = new();
    [Key(9)] public List<ClanRankDto> Ranks { get; set; } = new();
    [Key(10)] public List<ClanDto> Results { get; set; } = new();
    /// <summary>
    /// Emblem bytes are paired with EmblemClanId so the receiver knows which clan the image belongs
    /// to, since that id is carried separately from MyClanId and Clan.
    /// </summary>
    [Key(11)] public byte[] Emblem { get; set; } = System.Array.Empty<byte>();
    [Key(12)] public int EmblemClanId { get; set; }
    [Key(13)] public string Action { get; set; } = string.Empty;
}
