namespace VelteDor.Auth.Services;

/// <summary>Storage volume arithmetic.</summary>
public static class VolumeMath
{
    /// <summary>Rounds a volume to 4 decimals, so sums of per-unit volumes carry no floating-point dust.</summary>
    public static double Round(double volume) => Math.Round(volume, 4);
}
