using VelteDor.Shared.Items;
using VelteDor.Shared.Items.Extensions;

namespace VelteDor.Shared.Combat;

/// <summary>
/// Runs the weapon checks of <see cref="WeaponGateFailure"/> in their order. Positions are metre
/// offsets in one frame: the ship at <c>origin</c>, the barrel or aim point at <c>aimOrigin</c>.
/// </summary>
public static class WeaponGateEvaluator
{
    /// <summary>Reach of a weapon whose stats give no projectile flight.</summary>
    public const float DefaultWeaponRangeMeters = 1000f;

    /// <summary>A projectile weapon reaches as far as its rounds fly; others use the default.</summary>
    public static float RangeMeters(ModuleStats? weapon)
    {
        if (weapon is not null && weapon.ProjectileSpeed > 0f && weapon.ProjectileLifetime > 0f)
            return weapon.ProjectileSpeed * weapon.ProjectileLifetime;
        return DefaultWeaponRangeMeters;
    }

    public static WeaponGateResult Evaluate(
        ModuleStats? weapon,
        CombatVec3 origin,
        CombatVec3 aimOrigin,
        CombatVec3 aimForward,
        CombatVec3 target,
        float energyMj,
        bool safeZoneBlocks = false)
    {
        var common = CheckTargetRangeAndCone(origin, aimOrigin, aimForward, target, RangeMeters(weapon));
        if (!common.CanFire)
            return common;
        if (safeZoneBlocks)
            return WeaponGateResult.Fail(WeaponGateFailure.InSafeZone);
        if (weapon is not null && energyMj + 0.0001f < ModuleStatsEnergy.ActiveCostMj(weapon))
            return WeaponGateResult.Fail(WeaponGateFailure.InsufficientEnergy);
        if (weapon is null || !weapon.IsWeapon())
            return WeaponGateResult.Fail(WeaponGateFailure.InvalidWeapon);
        return WeaponGateResult.Pass;
    }

    /// <summary>Checks 1-3: a target, within range of the ship, inside the aim cone.</summary>
    internal static WeaponGateResult CheckTargetRangeAndCone(
        CombatVec3 origin, CombatVec3 aimOrigin, CombatVec3 aimForward, CombatVec3 target, float rangeMeters)
    {
        if (float.IsNaN(target.X) || float.IsNaN(target.Y) || float.IsNaN(target.Z))
            return WeaponGateResult.Fail(WeaponGateFailure.NoTarget);
        if ((target - origin).Magnitude > rangeMeters)
            return WeaponGateResult.Fail(WeaponGateFailure.OutOfRange);

        CombatVec3 toTarget = target - aimOrigin;
        CombatVec3 forward = aimForward.Normalized();
        // A target on the aim point, or an unknown aim, cannot be off the cone.
        if (toTarget.Magnitude > 1e-3f && forward.Magnitude > 0.5f)
        {
            float cos = CombatVec3.Dot(forward, toTarget.Normalized());
            float coneCos = MathF.Cos(WeaponConstants.DirectionalConeHalfAngleDeg * MathF.PI / 180f);
            if (cos < coneCos)
                return WeaponGateResult.Fail(WeaponGateFailure.NotAligned);
        }
        return WeaponGateResult.Pass;
    }
}
