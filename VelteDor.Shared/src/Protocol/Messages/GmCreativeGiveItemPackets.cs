using MessagePack;

namespace VelteDor.Shared.Protocol.Messages;

/// <summary>Staff → Server: put items into one of the staff member's storages.</summary>
[MessagePackObject]
public class GmCreativeGiveItemRequest
{
    [Key(0)] public int DefinitionId { get; set; }
    [Key(1)] public int Units { get; set; }
    [Key(2)] public string TargetStorageId { get; set; } = string.Empty;
    [Key(3)] public string RequestId { get; set; } = string.Empty;
}

[MessagePackObject]
public class GmCreativeGiveItemResponse
{
    [Key(0)] public bool Success { get; set; }
    [Key(1)] public bool Denied { get; set; }
    [Key(2)] public string Error { get; set; } = string.Empty;
    /// <summary>The storage the items went into.</summary>
    [Key(3)] public string StorageId { get; set; } = string.Empty;
}
