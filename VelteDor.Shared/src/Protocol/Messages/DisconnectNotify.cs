/*
 * Tells the receiver which player disconnected and why.
 */
namespace VelteDor.Shared.Protocol.Messages;

using MessagePack;

[MessagePackObject]
public class DisconnectNotify
{
    [Key(0)] public int PlayerId { get; set; }
    [Key(1)] public string Reason { get; set; } = string.Empty;
}
