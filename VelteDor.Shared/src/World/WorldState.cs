/*
 * Two city snapshot structs: the grid state mixes numbers, strings, a flag and a millisecond start
 * time, and the power summary holds counts and totals.
 */
namespace VelteDor.Shared.World
{
    public struct CityGridState
    {
        public double Energy;
        public double Water;
        /// <summary>
        /// The string fields are null in default(CityGridState).
        /// </summary>
        public string Banks;
        public string Tanks;

        public bool AnchorOnline;

        public long CycleStartMs;

        public string Status;

        public string Fuel;
        public string Waste;
    }

    public struct CityPowerSummary
    {
        public bool   Connected;
        public int    Towers;
        public int    Banks;
        public double Stored;
        public double Capacity;
        public double Incoming;
        public double Pull;
        public double Dome;
    }
}
