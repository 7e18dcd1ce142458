namespace VelteDor.Shared.Combat
{
    /// <summary>
    /// The checks in order that decide whether a weapon action can
    /// happen.
    ///
    /// 1. a target exists
    /// 2. the target is in range
    /// 3. the ship is inside the directional firing cone
    /// 4. neither ship is in a Safe Zone
    /// 5. the weapon battery has the capacitor energy for the press
    /// 6. the weapon is valid
    /// 7. ammunition is available
    /// 8. the cargo area has room
    /// 9. the weapon has finished reloading (one second a rocket)
    /// </summary>
    public enum WeaponGateFailure
    {
        /// <summary>
        /// The members follow the order of the checks, so the first check that fails names the
        /// reason.
        /// </summary>
        None,
        NoTarget,
        OutOfRange,
        // cone
        NotAligned,
        // safe zone
        InSafeZone,
        // capacitors
        InsufficientEnergy,
        // validity
        InvalidWeapon,
        // the guns
        NoAmmo,
        /// <summary>
        /// Grouped with NoAmmo; both belong to the gun checks.
        /// </summary>
        CargoFull,
        // rockets
        Reloading,
    }

    /// <summary>Guns carry only their cone; rockets a reload clock too.</summary>
    public static class WeaponConstants
    {
        /// <summary>
        /// The half angle of the directional firing cone, in degrees.
        /// </summary>
        public const float DirectionalConeHalfAngleDeg = 18f;

        /// <summary>One second a rocket.</summary>
        public const float RocketReloadSecondsPerRocket = 1f;
    }
}
