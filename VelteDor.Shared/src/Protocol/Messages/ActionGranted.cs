/*
 * Names a granted action type with a float duration, a reason text and a double value, serialized
 * in MessagePack key order.
 */
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    [MessagePackObject]
    public class ActionGranted
    {
        [Key(0)] public string ActionType { get; set; } = string.Empty;
        [Key(1)] public float Duration { get; set; }
        [Key(2)] public string Reason { get; set; } = string.Empty;
        [Key(3)] public double Value { get; set; }
    }
}
