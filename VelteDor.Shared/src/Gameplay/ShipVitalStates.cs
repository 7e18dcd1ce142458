/*
 * Radiation and thermal state ladders, each numbered 0 to 4, and one destruction option.
 */
using VelteDor.Shared.Items;
using VelteDor.Shared.World;

namespace VelteDor.Shared.Gameplay
{
    public enum RadiationState : byte
    {
        Nominal = 0, Warning = 1, Saturation = 2, ContainmentFailure = 3, Meltdown = 4,
    }

    public enum ThermalState : byte
    {
        Nominal = 0, Warning = 1, Critical = 2, Overheat = 3, Supercritical = 4,
    }

    public static class DestructionGameplayOptions
    {
        /// <summary>
        /// A static readonly field rather than const, so its value is read at run time instead of
        /// copied into callers.
        /// </summary>
        public static readonly bool KeepShipDnaOnDeath = false;
    }
}
