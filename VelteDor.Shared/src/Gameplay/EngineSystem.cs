using VelteDor.Shared.Items;

namespace VelteDor.Shared.Gameplay
{
    /// <summary>What a ship's engines deliver once their parts are fitted.</summary>
    public readonly struct EngineSystemResult
    {
        public EngineSystemResult(float thrustN) { ThrustN = thrustN; }

        /// <summary>Total thrust in newtons.</summary>
        public float ThrustN { get; }
    }

    /// <summary>
    /// An engine gives thrust only when a feed part and a thrust part of the same family are fitted
    /// into its slots; then it delivers its own thrust plus that of its fitted thrust parts of that family.
    /// </summary>
    public static class EngineSystem
    {
        public const string FeedRole = "Feed";
        public const string ThrustRole = "Thrust";

        public static EngineSystemResult Compute(IReadOnlyList<ShipModuleData> modules)
        {
            float thrust = 0f;
            if (modules == null || !ItemDatabase.IsInitialized) return new EngineSystemResult(0f);
            foreach (ShipModuleData engine in modules)
            {
                ItemDefinition? engineDef = ItemDatabase.GetItemByName(engine.PrefabName);
                if (engineDef == null || !engineDef.HasSubtype(ItemSubtype.Engine)) continue;

                var parts = new List<ModuleStats>();
                foreach (ShipModuleData part in modules)
                {
                    if (!ReferenceEquals(part.Host, engine)) continue;
                    ModuleStats? stats = ItemDatabase.GetItemByName(part.PrefabName)?.ModuleStats;
                    if (stats != null) parts.Add(stats);
                }

                var fedFamilies = parts
                    .Where(p => p.EnginePartRole.Equals(FeedRole, StringComparison.OrdinalIgnoreCase))
                    .Select(p => p.EngineFamily)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                var working = parts
                    .Where(p => p.EnginePartRole.Equals(ThrustRole, StringComparison.OrdinalIgnoreCase) && fedFamilies.Contains(p.EngineFamily))
                    .ToList();
                if (working.Count == 0) continue;

                thrust += (engineDef.ModuleStats?.Thrust ?? 0f) + working.Sum(p => p.Thrust);
            }
            return new EngineSystemResult(thrust);
        }
    }
}
