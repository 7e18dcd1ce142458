/*
 * Asks to consume Quantity units of an item definition, defaulting to one, with an optional target
 * pose, source storage and module size.
 */
namespace VelteDor.Shared.Protocol.Messages;

using MessagePack;

[MessagePackObject]
public class ConsumeItemPacket
{
    [Key(0)] public int DefinitionId { get; set; }
    [Key(1)] public int Quantity { get; set; } = 1;
    [Key(4)] public string RequestId { get; set; } = string.Empty;
    [Key(3)] public Vec3f TargetPosition { get; set; }
    [Key(5)] public Vec3f TargetRotation { get; set; }
    [Key(7)] public string SourceStorageId { get; set; } = string.Empty;
    [Key(8)] public int ModuleSize { get; set; }
}
