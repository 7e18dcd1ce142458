namespace VelteDor.Shared.Flight {
/// <summary>External influences on a flight step: gravity, drag and heating coefficients.</summary>
public struct FlightEnvironment {
    public FVec3 Gravity;
    public float DragK;
    public float HeatK;

    /// <summary>No gravity, no drag, no heating.</summary>
    public static FlightEnvironment None => default(FlightEnvironment);
}
}
