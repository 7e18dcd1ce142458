/*
 * Constants for the lost-items store, whose provider ID and hangar key share one string, and two
 * refine tiers.
 */
using VelteDor.Shared.Items;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.World
{
    public static class LostItems
    {
        public const string ProviderId  = "LOST";
        public const string DisplayName = "Lost Items";
        public const string HangarKey   = "LOST";

        /// <summary>
        /// 1_000_000_000_000.0 is 10^12 cubic metres.
        /// </summary>
        public const double CapacityM3  = 1_000_000_000_000.0;
    }

    public enum RefineTier
    {
        Refined,
        Alloy,
    }
}
