namespace VelteDor.Shared.World;

/// <summary>
/// One block-building device: its description plus its contract. Demands
/// and production rates are per hour.
/// </summary>
public sealed class CityDeviceDef
{
    public readonly string Name;
    public readonly CityDeviceCategory Category;
    public readonly string Description;
    public readonly int Priority;

    public readonly CityDeviceService Service;

    /// <summary>Hourly rates and storage capacities.</summary>
    public readonly float EnergyProductionPerHour;
    public readonly float EnergyDemandPerHour;
    public readonly float EnergyCapacity;
    public readonly float WaterProductionPerHour;
    public readonly float WaterDemandPerHour;
    public readonly float WaterCapacity;

    /// <summary>The housing the device provides.</summary>
    public readonly int Housing;

    /// <summary>The cost as (item key, amount) pairs.</summary>
    public readonly KeyValuePair<string, int>[] Cost;

    /// <summary>For storing devices: total volume in m3 and whether the store holds minerals only.</summary>
    public int StorageCapacityM3 { get; private set; }
    public bool StorageMineralsOnly { get; private set; }

    /// <summary>
    /// For gun-deck devices: installed weapon slots and the ammo capacity in m3.
    /// </summary>
    public int WeaponSlots { get; private set; }
    public int AmmoCapacityM3 { get; private set; }

    /// <summary>
    /// For garaging devices: how many robot slots the device installs.
    /// </summary>
    public int RobotSlots { get; private set; }

    /// <summary>
    /// For Platform upgrades: how many crates a placed device of this def
    /// consumes on completion.
    /// </summary>
    public int PlatformCrates { get; private set; }

    /// <summary>
    /// For relays: the wireless power reach in metres. Zero on every other device.
    /// </summary>
    public float PowerRangeM { get; private set; }

    /// <summary>Sets the wireless reach in metres and returns this def.</summary>
    public CityDeviceDef Reaching(float rangeM) { PowerRangeM = rangeM; return this; }

    /// <summary>
    /// Marks this def as a Platform upgrade: crates consumed on completion and
    /// the floor skin it replaces. Returns this def.
    /// </summary>
    public CityDeviceDef Platform(int crates, string replacesFloor) { PlatformCrates = crates; ReplacesFloor = replacesFloor; return this; }

    /// <summary>Sets the number of garage slots and returns this def.</summary>
    public CityDeviceDef Garaging(int slots) { RobotSlots = slots; return this; }

    /// <summary>
    /// Sets the weapon slots and ammo capacity of a gun-deck device and returns this def.
    /// </summary>
    public CityDeviceDef Mounting(int slots, int ammoCapacityM3 = 0) { WeaponSlots = slots; AmmoCapacityM3 = ammoCapacityM3; return this; }

    /// <summary>
    /// The storage volume a mount provides: its ammo capacity plus 50 m3 per
    /// weapon slot and per robot slot.
    /// </summary>
    public int MountBoxCapacityM3 => AmmoCapacityM3 + WeaponSlots * 50
                                     + RobotSlots * 50;

    /// <summary>Marks this def as a storing device with capacity in m3 and mineralsOnly; returns this def.</summary>
    public CityDeviceDef Storing(int capacityM3, bool mineralsOnly) { StorageCapacityM3 = capacityM3; StorageMineralsOnly = mineralsOnly; return this; }

    /// <summary>
    /// The floor skin a Platform upgrade replaces. Empty for every normal device.
    /// </summary>
    public string ReplacesFloor { get; private set; } = string.Empty;

    /// <summary>
    /// The catalogue's form: power made and drawn per hour, power stored, water stored, and the water a
    /// burner takes per hour as its feed.
    /// </summary>
    public CityDeviceDef(string name, CityDeviceCategory category, string description, int priority,
        CityDeviceService service, float powerProduced = 0f, float powerDemand = 0f, float storageCapacity = 0f,
        float waterStorage = 0f, float fuelPerHour = 0f, KeyValuePair<string, int>[]? cost = null)
        : this(name, category, description, priority, service, powerProduced, powerDemand, storageCapacity,
            0f, fuelPerHour, waterStorage, 0, cost ?? Array.Empty<KeyValuePair<string, int>>())
    {
    }

    /// <summary>The cost is (item key, amount) pairs.</summary>
    public CityDeviceDef(string name, CityDeviceCategory category, string description, int priority,
        CityDeviceService service,
        float energyProduction, float energyDemand, float energyCapacity,
        float waterProduction, float waterDemand, float waterCapacity, int housing,
        params KeyValuePair<string, int>[] cost)
    {
        Name = name;
        Category = category;
        Description = description;
        Priority = priority;
        Service = service;
        EnergyProductionPerHour = energyProduction;
        EnergyDemandPerHour = energyDemand;
        EnergyCapacity = energyCapacity;
        WaterProductionPerHour = waterProduction;
        WaterDemandPerHour = waterDemand;
        WaterCapacity = waterCapacity;
        Housing = housing;
        // A null cost array becomes empty, so Cost is never null.
        Cost = cost ?? Array.Empty<KeyValuePair<string, int>>();
    }
}
