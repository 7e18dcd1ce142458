/*
 * Reports the result of a robot tool request for a drone stack, returning an integer Functions
 * value and a callsign alongside the success flag and message.
 */
namespace VelteDor.Shared.Protocol.Messages;

using MessagePack;

[MessagePackObject]
public class RobotToolResponse
{
    [Key(0)] public string RequestId { get; set; } = string.Empty;
    [Key(1)] public bool Success    { get; set; }
    [Key(2)] public string Message  { get; set; } = string.Empty;
    [Key(3)] public string DroneStackId { get; set; } = string.Empty;
    [Key(4)] public int Functions   { get; set; }
    [Key(5)] public string Callsign { get; set; } = string.Empty;
}
