using MessagePack;

namespace VelteDor.Shared.Protocol.Messages;

/// <summary>Rename a personal or guild storage row you may modify.</summary>
[MessagePackObject]
public class StorageRenameRequestPacket
{
    /// <summary>UUID string of the <c>storage_instances.id</c> row.</summary>
    [Key(0)] public string StorageId { get; set; } = string.Empty;
    /// <summary>
    /// Nothing in this packet limits the length or characters of NewName.
    /// </summary>
    [Key(1)] public string NewName   { get; set; } = string.Empty;
}
