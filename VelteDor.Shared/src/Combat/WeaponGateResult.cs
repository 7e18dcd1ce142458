namespace VelteDor.Shared.Combat;

/// <summary>Answer of a weapon or harvest gate: may the action happen, and if not the first check that failed.</summary>
public readonly record struct WeaponGateResult(bool CanFire, WeaponGateFailure Failure)
{
    public static WeaponGateResult Pass => new(true, WeaponGateFailure.None);

    public static WeaponGateResult Fail(WeaponGateFailure failure) => new(false, failure);
}
