/*
 * Ship slot kinds numbered 0 to 3, and a drain interval constant of one second.
 */
using VelteDor.Shared.Items;

namespace VelteDor.Shared.Gameplay
{
    public enum ShipSlotType : int
    {
        Engine = 0, Energy = 1, General = 2, Computing = 3,
    }

    public static class EnergySimulation
    {
        public const float DrainIntervalSeconds = 1f;
    }
}
