namespace VelteDor.Shared.World
{
    /// <summary>Draws an asteroid's scale from the five weighted size tiers of <see cref="WorldConstants"/>.</summary>
    public static class AsteroidScaleRoll
    {
        public const int TierCount = 5;

        /// <summary>Consumes exactly one draw from <paramref name="rng"/>.</summary>
        public static float RollScale(System.Random rng)
        {
            int total = 0;
            for (int tier = 0; tier < TierCount; tier++) total += WorldConstants.RockSizeWeight(tier);
            int roll = rng.Next(total);
            for (int tier = 0; tier < TierCount; tier++)
            {
                roll -= WorldConstants.RockSizeWeight(tier);
                if (roll < 0) return WorldConstants.RockSizeMultiplier(tier);
            }
            return WorldConstants.RockSizeMultiplier(TierCount - 1);
        }
    }
}
