/*
 * A faction name constant and the result struct of one harvest tick.
 */
using VelteDor.Shared.Items;
using VelteDor.Shared.World;

namespace VelteDor.Shared.Gameplay
{
    public static class NpcFactionConstants
    {
        public const string LarsPiracyOrg      = "Lars Piracy Org";
        /// <summary>
        /// Defined by reference to the constant above, so editing that text changes this default
        /// too.
        /// </summary>
        public const string DefaultNpcFaction = LarsPiracyOrg;
    }

    public struct HarvestTickResult
    {
        public float        HarvestedM3;
        public float        RemainingM3;
        public float        CapacityM3;
        public bool         Depleted;
        public long         RespawnUtcMs;
        public int          MaterialDefinitionId;
        public string       MaterialName;
    }
}
