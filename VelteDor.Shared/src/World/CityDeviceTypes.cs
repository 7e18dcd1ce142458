/*
 * City device categories, services and defence modes, numbered by order, so Storage is 3 as a
 * category but 1 as a service.
 */
using VelteDor.Shared.Flight;

namespace VelteDor.Shared.World
{
    public enum CityDeviceCategory
    {
        Energy, Water, Processing, Storage, Hangar, Computing, Crafting, Repair, Defence, Robotics,
    }

    public enum CityDeviceService
    {
        None, Storage, Hangar, Refinery, Crafting, Repair, Automation,
    }

    public enum CityDefenceMode
    {
        Off,
        Hostiles,
    }
}
