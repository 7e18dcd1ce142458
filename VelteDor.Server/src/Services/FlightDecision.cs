/*
 * Immutable pairing of a flight verdict with a message, both set once through the constructor.
 */
using VelteDor.Shared.World;

namespace VelteDor.Server.Services;

public readonly struct FlightDecision
{
    public FlightVerdict Verdict { get; }
    public string Message { get; }

    public FlightDecision(FlightVerdict verdict, string message)
    {
        Verdict = verdict;
        Message = message;
    }
}
