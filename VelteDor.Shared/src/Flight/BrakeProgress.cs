namespace VelteDor.Shared.Flight {
/// <summary>State a brake manoeuvre carries from frame to frame.</summary>
public struct BrakeProgress {
    /// <summary>
    /// Starts at zero; BrakeControls adds dt every frame it runs past standstill.
    /// </summary>
    public float ElapsedSeconds;
    /// <summary>
    /// Zero or less means not yet set; BrakeControls fills it in on the first frame.
    /// </summary>
    public float TargetSeconds;
    public float Multiplier;

    /// <summary>Seconds left until the target stop time, never negative.</summary>
    public float SecondsLeft
    {
        get
        {
            var left = TargetSeconds - ElapsedSeconds;
            return left > 0f ? left : 0f;
        }
    }
}
}
