/*
 * Inventory constants: a ship cargo provider ID, two storage box capacities in cubic metres, and
 * the items and amounts in a starter package.
 */
using VelteDor.Shared.Items;
using VelteDor.Shared.World;

namespace VelteDor.Shared.Inventory
{
    public static class ShipCargoConstants
    {
        public const string ProviderId = "SHIP";
    }

    public static class StorageConstants
    {
        /// <summary>
        /// A purchased box holds 500, against 40 for a legacy box.
        /// </summary>
        public const int StationPurchasedBoxCapacityM3 = 500;
        public const int LegacyStationBoxCapacityM3   = 40;
    }

    public static class StarterPackageConstants
    {
        /// <summary>
        /// Credits and the Ruby core have definition IDs here, while the M.O.D ER-1 and water
        /// entries are given by name only.
        /// </summary>
        public const int    CreditDefinitionId          = 1;
        public const int    StarterCredits          = 100;

        public const int    RubyFocusCoreDefinitionId   = 3;
        public const string RubyFocusCoreName           = "Ruby Focus Core";
        public const int    StarterRubyFocusCoreUnits   = 1000;

        public const string ModEr1Name                  = "M.O.D ER-1";

        public const string StarterWaterName            = "Water";
        public const int    StarterWaterUnits           = 10;
    }
}
