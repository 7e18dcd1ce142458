namespace VelteDor.Shared.Gameplay;

/// <summary>Stock figures of the Shuttle One hull, the frame every new ship starts on.</summary>
public static class ShuttleOneHullDefaults
{
    /// <summary>Energy the bare hull stores, in MJ (the hull item's EnergyCapacity).</summary>
    public const float BaseEnergyCapacityMj = 1000f;
}
