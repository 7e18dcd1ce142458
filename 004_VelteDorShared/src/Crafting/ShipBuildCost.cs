using VelteDor.Shared.Items;

namespace VelteDor.Shared.Crafting
{
    /// <summary>Build-cost rules of a ship design: weapons never count toward hull volume.</summary>
    public static class ShipBuildCost
    {
        public static bool IsWeapon(ItemDefinition item) =>
            item.HasSubtype(ItemSubtype.DirectionalWeapon) || item.HasSubtype(ItemSubtype.RocketLauncher)
            || item.HasSubtype(ItemSubtype.Ballistic) || item.HasSubtype(ItemSubtype.BeamWeapon)
            || item.HasSubtype(ItemSubtype.PrecisionWeapon);
    }
}
