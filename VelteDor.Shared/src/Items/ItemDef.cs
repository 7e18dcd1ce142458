/*
 * Item types, item subtypes and module energy drain kinds, declared as int enums with explicit
 * numbers.
 */
namespace VelteDor.Shared.Items
{
    public enum ItemType : int
    {
        Resource = 0, Module = 1, Ship = 2, Blueprint = 3,
        Currency = 4, Consumable = 5, Prop = 6, Ammunition = 7,
    }

    public enum ItemSubtype : int
    {
        /// <summary>
        /// Value 1 has no subtype name, and Ammunition is 7 here, just as ItemType.Ammunition is 7.
        /// </summary>
        None = 0, Engine = 2, Miner = 3, Cockpit = 4, Structural = 5,
        StorageModule = 6, Ammunition = 7, DirectionalWeapon = 8, RocketLauncher = 9, Ballistic = 10,
        Drone = 11, Droid = 12, BeamWeapon = 13, PrecisionWeapon = 14, AreaShield = 15, ProjectedShield = 16, SelfShield = 17,
        RepairProjector = 18, RepairDrone = 19,
        Liquid = 20, Scavenger = 21,
    }

    public enum ModuleEnergyDrainKind : int
    {
        Constant = 0, Active = 1,
    }
}
