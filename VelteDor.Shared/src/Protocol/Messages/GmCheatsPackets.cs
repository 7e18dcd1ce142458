using MessagePack;

namespace VelteDor.Shared.Protocol.Messages;

/// <summary>GM → Server: read the session's cheat flags. The message type alone is the request.</summary>
[MessagePackObject]
public class GmCheatsGetRequest
{
}

/// <summary>GM → Server: replace the session's cheat flags with these.</summary>
[MessagePackObject]
public class GmCheatsSetRequest
{
    [Key(0)] public GmCheatFlags EnabledFlags { get; set; }
}

/// <summary>Reply to a get or set, carrying the flags now in force.</summary>
[MessagePackObject]
public class GmCheatsResponse
{
    [Key(0)] public GmCheatFlags EnabledFlags { get; set; }
    [Key(1)] public bool Denied { get; set; }
    [Key(2)] public string Error { get; set; } = string.Empty;
}
