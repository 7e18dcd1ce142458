/*
 * Pairs a raw console command string sent one way with a success flag and message text in reply.
 */
namespace VelteDor.Shared.Protocol.Messages;

using MessagePack;

[MessagePackObject]
public class ConsoleCommandPacket
{
    [Key(0)] public string Command { get; set; } = string.Empty;
}

[MessagePackObject]
public class ConsoleResponsePacket
{
    [Key(0)] public bool Success { get; set; }
    [Key(1)] public string Message { get; set; } = string.Empty;
}
