using MessagePack;

namespace VelteDor.Shared.Protocol.Messages;

/// <summary>
/// Robot tool request — console `drone tool &lt;horn|tape|stepper&gt; [fit|rename]`.
/// <c>Rename</c> sets the drone's callsign. Reply: ConsoleResponse.
/// </summary>
[MessagePackObject]
public class RobotToolRequest
{
    [Key(0)] public string RequestId { get; set; } = string.Empty;
    [Key(1)] public string DroneStackId { get; set; } = string.Empty;
    /// <summary>
    /// When Rename is true Callsign is used; when Fit is true ToolStackId is used.
    /// </summary>
    [Key(2)] public string ToolStackId { get; set; } = string.Empty;
    /// <summary>0 Horn, 1 Tape, 2 Stepper.</summary>
    [Key(3)] public int Function { get; set; }
    /// <summary>True for the <c>fit</c> subcommand.</summary>
    [Key(4)] public bool Fit { get; set; }
    /// <summary>True for the <c>rename</c> subcommand.</summary>
    [Key(5)] public bool Rename { get; set; }
    /// <summary>The new callsign for <c>rename</c>.</summary>
    [Key(6)] public string Callsign { get; set; } = string.Empty;
}
