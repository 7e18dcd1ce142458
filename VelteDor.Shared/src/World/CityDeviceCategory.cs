namespace VelteDor.Shared.World;

/// <summary>
/// The functional category of a block-building device.
/// </summary>
public enum CityDeviceCategory : byte { EnergyProduction = 0, Utility = 1, FoodProduction = 2, RoboticsIndustry = 3, Weapon = 4 }
