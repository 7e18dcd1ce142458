namespace VelteDor.Shared.Gameplay
{
    /// <summary>What asteroids yield: the ore definitions a beta asteroid can hold and the yield of one harvest cycle.</summary>
    public static class HarvestConstants
    {
        /// <summary>The element definitions (ids 17 to 65 in the item seeder) are the minable ores.</summary>
        public static readonly int[] BetaAsteroidMaterialDefinitionIds = Enumerable.Range(17, 49).ToArray();

        /// <summary>Length of one harvest cycle in seconds; a mining tool's HarvestSpeed is m³ per second.</summary>
        public const float CycleSeconds = 1f;

        public static int PickBetaAsteroidMaterialId(System.Random rng) =>
            BetaAsteroidMaterialDefinitionIds[rng.Next(BetaAsteroidMaterialDefinitionIds.Length)];

        public static bool IsBetaAsteroidMaterialId(int definitionId) =>
            Array.IndexOf(BetaAsteroidMaterialDefinitionIds, definitionId) >= 0;

        public static float ComputeCycleYieldM3(float harvestSpeed) => Math.Max(0f, harvestSpeed) * CycleSeconds;
    }
}
