namespace VelteDor.Shared.World;

/// <summary>
/// What a functioning device supplies or consumes.
/// </summary>
[Flags]
public enum CityDeviceService
{
    /// <summary>
    /// These are flags, so a device may combine several services.
    /// </summary>
    None = 0,
    Sleeping = 1 << 0,
    Robots = 1 << 1,
    PowerInput = 1 << 2,
    PowerOutput = 1 << 3,
    WaterInput = 1 << 4,
    WaterOutput = 1 << 5,
    FoodInput = 1 << 6,
    FoodOutput = 1 << 7,
    Gravity = 1 << 8,
    LedHumidity = 1 << 9,
}
