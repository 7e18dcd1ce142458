using MessagePack;

namespace VelteDor.Shared.Protocol.Messages;

// Fleet-wide design feed. FleetFeedPacketFormatters.cs writes these as positional arrays in the
// Key order below; the two must stay in step.

/// <summary>Client → Server: publish a ship design (DNA) to the feed.</summary>
[MessagePackObject]
public class SubmitDesignRequestPacket
{
    [Key(0)] public string DnaString   { get; set; } = string.Empty;
    [Key(1)] public string Description { get; set; } = string.Empty;
    [Key(2)] public string Privacy     { get; set; } = "Public";
    [Key(3)] public bool   ForSale     { get; set; }
    [Key(4)] public int    SalePrice   { get; set; }
}

[MessagePackObject]
public class SubmitDesignResponsePacket
{
    [Key(0)] public bool   Success  { get; set; }
    [Key(1)] public string Error    { get; set; } = string.Empty;
    [Key(2)] public int    DesignId { get; set; }
}

/// <summary>Client → Server: one page of the feed.</summary>
[MessagePackObject]
public class GetDesignFeedRequestPacket
{
    [Key(0)] public int Offset   { get; set; }
    [Key(1)] public int Limit    { get; set; }
    [Key(2)] public int SortMode { get; set; }
}

/// <summary>One published design in a feed page.</summary>
[MessagePackObject]
public class DesignFeedEntry
{
    [Key(0)] public int    Id           { get; set; }
    [Key(1)] public string AuthorName   { get; set; } = string.Empty;
    [Key(2)] public string DesignName   { get; set; } = string.Empty;
    [Key(3)] public string DnaString    { get; set; } = string.Empty;
    [Key(4)] public int    ModuleCount  { get; set; }
    [Key(5)] public int    WeeklyAwards { get; set; }
}

[MessagePackObject]
public class GetDesignFeedResponsePacket
{
    [Key(0)] public List<DesignFeedEntry> Entries { get; set; } = new();
    [Key(1)] public string Error { get; set; } = string.Empty;
    /// <summary>Post ids the requesting player has voted for.</summary>
    [Key(2)] public List<int> VotedPostIds { get; set; } = new();
}

/// <summary>Client → Server: list the player's own designs. The message type alone is the request.</summary>
[MessagePackObject]
public class GetPlayerDesignsRequestPacket
{
}

/// <summary>One design the player keeps in their own list.</summary>
[MessagePackObject]
public class PlayerDesignRecord
{
    [Key(0)] public int    Id        { get; set; }
    [Key(1)] public string Name      { get; set; } = string.Empty;
    [Key(2)] public string DnaString { get; set; } = string.Empty;
    [Key(3)] public string Comment   { get; set; } = string.Empty;
    [Key(4)] public bool   IsPublic  { get; set; }
}

[MessagePackObject]
public class GetPlayerDesignsResponsePacket
{
    [Key(0)] public List<PlayerDesignRecord> Designs { get; set; } = new();
    [Key(1)] public string Error { get; set; } = string.Empty;
}

[MessagePackObject]
public class SavePlayerDesignRequestPacket
{
    [Key(0)] public string Name      { get; set; } = string.Empty;
    [Key(1)] public string DnaString { get; set; } = string.Empty;
    [Key(2)] public string Comment   { get; set; } = string.Empty;
    [Key(3)] public bool   IsPublic  { get; set; }
}

[MessagePackObject]
public class SavePlayerDesignResponsePacket
{
    [Key(0)] public bool   Success  { get; set; }
    [Key(1)] public string Error    { get; set; } = string.Empty;
    [Key(2)] public int    DesignId { get; set; }
}

[MessagePackObject]
public class DeletePlayerDesignRequestPacket
{
    [Key(0)] public int DesignId { get; set; }
}

[MessagePackObject]
public class DeletePlayerDesignResponsePacket
{
    [Key(0)] public bool   Success { get; set; }
    [Key(1)] public string Error   { get; set; } = string.Empty;
}

/// <summary>Client → Server: award a feed post.</summary>
[MessagePackObject]
public class VoteDesignRequestPacket
{
    [Key(0)] public int PostId { get; set; }
}

[MessagePackObject]
public class VoteDesignResponsePacket
{
    [Key(0)] public bool   Success         { get; set; }
    [Key(1)] public string Error           { get; set; } = string.Empty;
    [Key(2)] public bool   Awarded         { get; set; }
    [Key(3)] public int    NewWeeklyAwards { get; set; }
}

/// <summary>Client → Server: copy a feed post into the player's saved designs.</summary>
[MessagePackObject]
public class SaveFeedDesignRequestPacket
{
    [Key(0)] public int PostId { get; set; }
}

/// <summary>Carries the saved copy's id, name and DNA so the client needs no second request.</summary>
[MessagePackObject]
public class SaveFeedDesignResponsePacket
{
    [Key(0)] public bool   Success   { get; set; }
    [Key(1)] public string Error     { get; set; } = string.Empty;
    [Key(2)] public int    DesignId  { get; set; }
    [Key(3)] public string Name      { get; set; } = string.Empty;
    [Key(4)] public string DnaString { get; set; } = string.Empty;
}

/// <summary>Client → Server: list the feed posts the player has saved. The message type alone is the request.</summary>
[MessagePackObject]
public class GetSavedDesignsRequestPacket
{
}

/// <summary>One feed post the player has saved.</summary>
[MessagePackObject]
public class SavedDesignRecord
{
    [Key(0)] public int    PostId      { get; set; }
    [Key(1)] public string AuthorToken { get; set; } = string.Empty;
    [Key(2)] public string Name        { get; set; } = string.Empty;
    [Key(3)] public string DnaString   { get; set; } = string.Empty;
    [Key(4)] public int    AwardCount  { get; set; }
}

[MessagePackObject]
public class GetSavedDesignsResponsePacket
{
    [Key(0)] public List<SavedDesignRecord> Posts { get; set; } = new();
    [Key(1)] public string Error { get; set; } = string.Empty;
}
