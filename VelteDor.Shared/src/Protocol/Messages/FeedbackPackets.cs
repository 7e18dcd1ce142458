using MessagePack;

namespace VelteDor.Shared.Protocol.Messages;

// Beta feedback: players submit, staff read. Fields follow the BetaFeedbackEntries table.

/// <summary>One stored feedback entry.</summary>
[MessagePackObject]
public class FeedbackEntryDto
{
    [Key(0)] public int FeedbackId { get; set; }
    [Key(1)] public Guid AccountId { get; set; }
    [Key(2)] public string Username { get; set; } = string.Empty;
    [Key(3)] public string Email { get; set; } = string.Empty;
    [Key(4)] public string Message { get; set; } = string.Empty;
    [Key(5)] public long CreatedAtUnixMs { get; set; }
    [Key(6)] public bool IsRead { get; set; }
}

/// <summary>Player → Server. Account and username come from the session.</summary>
[MessagePackObject]
public class FeedbackSubmitRequest
{
    [Key(0)] public string Email { get; set; } = string.Empty;
    [Key(1)] public string Message { get; set; } = string.Empty;
}

[MessagePackObject]
public class FeedbackSubmitResponse
{
    [Key(0)] public bool Success { get; set; }
    [Key(1)] public string Error { get; set; } = string.Empty;
}

/// <summary>Staff → Server: list all entries. The message type alone is the request.</summary>
[MessagePackObject]
public class FeedbackListRequest
{
}

[MessagePackObject]
public class FeedbackListResponse
{
    [Key(0)] public bool Denied { get; set; }
    [Key(1)] public string Error { get; set; } = string.Empty;
    [Key(2)] public List<FeedbackEntryDto> Entries { get; set; } = new();
}

[MessagePackObject]
public class FeedbackDetailRequest
{
    [Key(0)] public int FeedbackId { get; set; }
}

[MessagePackObject]
public class FeedbackDetailResponse
{
    [Key(0)] public bool Denied { get; set; }
    [Key(1)] public string Error { get; set; } = string.Empty;
    [Key(2)] public FeedbackEntryDto? Entry { get; set; }
}

[MessagePackObject]
public class FeedbackMarkReadRequest
{
    [Key(0)] public int FeedbackId { get; set; }
}

[MessagePackObject]
public class FeedbackMarkReadResponse
{
    [Key(0)] public bool Success { get; set; }
    [Key(1)] public bool Denied { get; set; }
    [Key(2)] public string Error { get; set; } = string.Empty;
}

/// <summary>Staff → Server: how many entries are unread. The message type alone is the request.</summary>
[MessagePackObject]
public class FeedbackUnreadCountRequest
{
}

[MessagePackObject]
public class FeedbackUnreadCountResponse
{
    [Key(0)] public bool Denied { get; set; }
    [Key(1)] public string Error { get; set; } = string.Empty;
    [Key(2)] public int UnreadCount { get; set; }
}
