using MessagePack;

namespace VelteDor.Shared.Protocol.Messages;

/// <summary>Staff → Server: find accounts whose username or display name contains Query.</summary>
[MessagePackObject]
public class GmUserSearchRequest
{
    [Key(0)] public string Query { get; set; } = string.Empty;
}

/// <summary>One account in a user search.</summary>
[MessagePackObject]
public class GmUserSearchResultDto
{
    [Key(0)] public Guid AccountId { get; set; }
    [Key(1)] public string Username { get; set; } = string.Empty;
    [Key(2)] public string DisplayName { get; set; } = string.Empty;
    /// <summary>Role and Status are the account's enum values as ints.</summary>
    [Key(3)] public int Role { get; set; }
    [Key(4)] public int Status { get; set; }
    [Key(5)] public bool IsOnline { get; set; }
    /// <summary>0 when the role does not expire.</summary>
    [Key(6)] public long RoleExpiresAtUnixMs { get; set; }
}

[MessagePackObject]
public class GmUserSearchResponse
{
    [Key(0)] public bool Denied { get; set; }
    [Key(1)] public string Error { get; set; } = string.Empty;
    [Key(2)] public List<GmUserSearchResultDto> Results { get; set; } = new();
}

/// <summary>Staff → Server: act on one account.</summary>
[MessagePackObject]
public class GmUserActionRequest
{
    [Key(0)] public Guid TargetAccountId { get; set; }
    [Key(1)] public GmUserActionType Action { get; set; }
    /// <summary>The new role as a raw int, used by the role change only.</summary>
    [Key(2)] public int TargetRole { get; set; }
    /// <summary>Days the new role lasts; 0 makes it permanent.</summary>
    [Key(3)] public int DurationDays { get; set; }
    [Key(4)] public string Reason { get; set; } = string.Empty;
}

[MessagePackObject]
public class GmUserActionResponse
{
    [Key(0)] public bool Success { get; set; }
    [Key(1)] public bool Denied { get; set; }
    [Key(2)] public string Error { get; set; } = string.Empty;
    [Key(3)] public string Message { get; set; } = string.Empty;
}
