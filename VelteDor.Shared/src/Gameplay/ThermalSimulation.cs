using System;

namespace VelteDor.Shared.Gameplay {
/// <summary>
/// Pure heat-pool formulas: heat changes by generation minus cooling and is clamped between zero and
/// <see cref="CatastrophicHeatLimitMultiplier"/> times the thermal capacity.
/// </summary>
public static class ThermalSimulation {
    public const float WarningThreshold = 0.7F;

    public const float CriticalThreshold = 0.9F;
    public const float OverheatThreshold = 1.0F;
    public const float AbsoluteHazardAlertThreshold = 1.2F;

    /// <summary>Fill ratio at which the state turns supercritical.</summary>
    public const float SupercriticalThreshold = 1.5F;
    public const float SupercriticalDestructionDelaySeconds = 5.0F;

    /// <summary>Heat is clamped at this multiple of the thermal capacity.</summary>
    public const float CatastrophicHeatLimitMultiplier = 1.5F;
    public const float WarningShieldRechargeMultiplier = 0.75F;
    public const float WarningWeaponCooldownMultiplier = 1.2F;
    public const float CriticalEngineThrustMultiplier = 0.7F;

    public static float CalculateNet_Heat_Rate(float Heat_Generation_Rate, float Cooling_Capacity_Rate) => Heat_Generation_Rate - Cooling_Capacity_Rate;

    /// <summary>
    /// Heat stays in [0, 1.5 x capacity]. A capacity of zero or less clamps to 0, because max is
    /// floored at zero.
    /// </summary>
    public static float UpdateCurrent_Heat(float Current_Heat, float Thermal_Capacity, float Heat_Generation_Rate, float Cooling_Capacity_Rate, float Delta_Time)
    {
        var net = CalculateNet_Heat_Rate(Heat_Generation_Rate, Cooling_Capacity_Rate);
        var max = Math.Max(0f, Thermal_Capacity * CatastrophicHeatLimitMultiplier);
        return Math.Clamp(Current_Heat + net * Delta_Time, 0f, max);
    }

    public static float FillRatio(float Current_Heat, float Thermal_Capacity)
    {
        // With zero or negative capacity the ratio is 0, so such a state always reads Nominal.
        if (Thermal_Capacity <= 0f) {
            return 0f;
        }

        return Current_Heat / Thermal_Capacity;
    }

    /// <summary>
    /// The thresholds are tested from highest to lowest, so the first one met decides the state.
    /// </summary>
    public static ThermalState GetState(float Current_Heat, float Thermal_Capacity)
    {
        var fill = FillRatio(Current_Heat, Thermal_Capacity);
        // Heat is clamped at 1.5 x capacity, so Supercritical is reached exactly at the clamp.
        if (fill >= SupercriticalThreshold) {
            return ThermalState.Supercritical;
        }

        if (fill >= OverheatThreshold) {
            return ThermalState.Overheat;
        }

        if (fill >= CriticalThreshold) {
            return ThermalState.Critical;
        }

        if (fill >= WarningThreshold) {
            return ThermalState.Warning;
        }

        return ThermalState.Nominal;
    }

    /// <summary>
    /// These rely on the ThermalState values being ordered by severity.
    /// </summary>
    public static float WeaponCooldownMultiplier(ThermalState state) => state >= ThermalState.Warning ? WarningWeaponCooldownMultiplier : 1f;

    public static float ShieldRechargeMultiplier(ThermalState state) => state >= ThermalState.Warning ? WarningShieldRechargeMultiplier : 1f;

    public static float EngineThrustMultiplier(ThermalState state) => state >= ThermalState.Critical ? CriticalEngineThrustMultiplier : 1f;

    public static bool IsAbsoluteHazard(float Current_Heat, float Thermal_Capacity) => FillRatio(Current_Heat, Thermal_Capacity) >= AbsoluteHazardAlertThreshold;

    /// <summary>
    /// Next throttle-lock value given the current flag and the thermal state. Supercritical/Overheat always lock;
    /// Critical holds an active lock but never engages one; states below critical release.
    /// </summary>
    public static bool NextThrottleLock(bool currentlyLocked, ThermalState state)
    {
        // A lock set while Critical is kept until the fill drops below 0.9, which gives
        // hysteresis.
        if (state >= ThermalState.Overheat) {
            return true;
        }

        if (state < ThermalState.Critical) {
            return false;
        }

        return currentlyLocked;
    }
}
}
