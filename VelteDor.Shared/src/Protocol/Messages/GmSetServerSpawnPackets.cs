using MessagePack;

namespace VelteDor.Shared.Protocol.Messages;

/// <summary>GM → Server: set the server's spawn point. The message type alone is the request.</summary>
[MessagePackObject]
public class GmSetServerSpawnRequest
{
}

[MessagePackObject]
public class GmSetServerSpawnResponse
{
    [Key(0)] public bool Success { get; set; }
    [Key(1)] public bool Denied { get; set; }
    [Key(2)] public string Error { get; set; } = string.Empty;
}
