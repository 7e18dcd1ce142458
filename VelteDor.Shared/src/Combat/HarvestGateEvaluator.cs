using VelteDor.Shared.Items;
using VelteDor.Shared.Items.Extensions;

namespace VelteDor.Shared.Combat;

/// <summary>
/// The weapon gate for mining tools: target, range, cone, energy and tool validity. Mining is
/// not combat, so safe zones do not block it.
/// </summary>
public static class HarvestGateEvaluator
{
    /// <summary>How far a mining beam reaches from the ship to the rock's centre.</summary>
    public const float HarvestRangeMeters = 300f;

    public static WeaponGateResult Evaluate(
        ModuleStats? harvester,
        CombatVec3 origin,
        CombatVec3 aimOrigin,
        CombatVec3 aimForward,
        CombatVec3 target,
        float energyMj)
    {
        var common = WeaponGateEvaluator.CheckTargetRangeAndCone(origin, aimOrigin, aimForward, target, HarvestRangeMeters);
        if (!common.CanFire)
            return common;
        if (harvester is not null && energyMj + 0.0001f < ModuleStatsEnergy.ActiveCostMj(harvester))
            return WeaponGateResult.Fail(WeaponGateFailure.InsufficientEnergy);
        if (harvester is null || !harvester.IsMiningTool())
            return WeaponGateResult.Fail(WeaponGateFailure.InvalidWeapon);
        return WeaponGateResult.Pass;
    }
}
