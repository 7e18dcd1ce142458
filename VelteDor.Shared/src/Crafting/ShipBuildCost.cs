using VelteDor.Shared.Items;
using VelteDor.Shared.Items.Extensions;

namespace VelteDor.Shared.Crafting
{
    /// <summary>Build-cost rules of a ship design: weapons never count toward hull volume.</summary>
    public static class ShipBuildCost
    {
        public static bool IsWeapon(ItemDefinition item) =>
            ModuleStatsExtensions.WeaponSubtypes.Any(item.HasSubtype);
    }
}
