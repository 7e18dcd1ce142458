namespace VelteDor.Shared.Combat
{
    /// <summary>
    /// The ammunition types. Each turret weapon is built with one; the
    /// type decides what the round does when it hits a city
    /// and, later, how hard it hits a ship.
    /// Kinetic rounds are a solid slug, PEM an electromagnetic round,
    /// Heat a thermal round, and Radiation a round of radioactive material.
    /// </summary>
    public static class AmmunitionTypes
    {
        /// <summary>
        /// These strings are exact names shared by both sides; keep their spelling and case.
        /// </summary>
        public const string Kinetic = "Kinetic";
        public const string Pem = "PEM";
        public const string Heat = "Heat";
        public const string Radiation = "Radiation";
    }
}
