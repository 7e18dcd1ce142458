/*
 * Defines city messages: a request to deploy a city anchor at a rock-local point with a surface
 * normal, a state query with its large snapshot reply, requests to set defence mode and repair
 * price, and a turret mount listing. The state reply bundles energy, water and housing stock
 * against capacity, production and demand rates, anchor status, defence settings and a gravity
 * well description. Turret mounts come back as parallel arrays indexed by mount, so all five
 * arrays must share one length.
 */
using MessagePack;
using VelteDor.Shared.World;

namespace VelteDor.Shared.Protocol.Messages;

/// <summary>
/// Placement goes through the server — positions are server-validated against
/// the rock's real face.
/// </summary>
[MessagePackObject]
public class DeployCityAnchorRequest
{
    [Key(0)] public string RequestId { get; set; } = string.Empty;
    [Key(1)] public int RockId { get; set; }
    [Key(2)] public float LocalX { get; set; }
    [Key(3)] public float LocalY { get; set; }
    /// <summary>
    /// LocalX to LocalZ are relative to the rock named by RockId, not world coordinates.
    /// </summary>
    [Key(4)] public float LocalZ { get; set; }
    /// <summary>Client-derived surface normal at the clicked point.</summary>
    [Key(5)] public float NormalX { get; set; }
    [Key(6)] public float NormalY { get; set; }
    [Key(7)] public float NormalZ { get; set; }
}

[MessagePackObject]
public class GetCityStateRequest
{
    /// <summary>
    /// The only field; the request names no city id.
    /// </summary>
    [Key(0)] public byte Reserved { get; set; }
}

[MessagePackObject]
public class CityStateResponse
{
    [Key(0)] public bool Success { get; set; }
    [Key(1)] public string Error { get; set; } = string.Empty;
    [Key(2)] public bool HasCity { get; set; }
    [Key(3)] public int CityId { get; set; }
    [Key(4)] public WorldPos Origin { get; set; }
    [Key(7)] public string CityDna { get; set; } = string.Empty;
    [Key(8)] public string OwnerName { get; set; } = string.Empty;
    /// <summary>City name; orientation display falls back to OwnerName.</summary>
    [Key(9)] public string CityName { get; set; } = string.Empty;
    // Gravity well – the orientation cue; 0 = no well.
    [Key(10)] public float GravityRadiusM { get; set; }
    [Key(11)] public float GravityUpX { get; set; }
    [Key(12)] public float GravityUpY { get; set; }
    /// <summary>
    /// The three GravityUp floats form the well's up direction vector.
    /// </summary>
    [Key(13)] public float GravityUpZ { get; set; }
    /// <summary>Anchor rock id for the well render.</summary>
    [Key(14)] public int RockId { get; set; }
    [Key(15)] public float EnergyStored { get; set; }
    [Key(16)] public float EnergyCapacity { get; set; }
    [Key(17)] public float EnergyProduction { get; set; }
    /// <summary>
    /// Each resource pairs stock against capacity with rates; EnergyProduction 12 against
    /// EnergyDemand 15 leaves a shortfall of 3.
    /// </summary>
    [Key(18)] public float EnergyDemand { get; set; }
    [Key(19)] public float WaterStored { get; set; }
    [Key(20)] public float WaterCapacity { get; set; }
    [Key(21)] public float WaterProduction { get; set; }
    [Key(22)] public float WaterDemand { get; set; }
    [Key(23)] public int Housing { get; set; }
    [Key(24)] public int HousingCapacity { get; set; }
    [Key(25)] public bool AnchorOnline { get; set; }
    [Key(26)] public float AnchorDemand { get; set; }
    /// <summary>
    /// UTC milliseconds held as a long, since epoch millisecond values exceed int's 2,147,483,647
    /// limit.
    /// </summary>
    [Key(27)] public long CycleEndUtcMs { get; set; }
    [Key(28)] public string DeviceStatus { get; set; } = string.Empty;
    /// <summary>Repair pricing — seeds the panel's REPAIR fee estimate.</summary>
    [Key(29)] public int RepairPricePerPoint { get; set; }
    // The city's defence mode (0..6) + whether its defence is online.
    [Key(30)] public int DefenceMode { get; set; }
    [Key(31)] public bool DefenceOnline { get; set; }
    /// <summary>Orbital defence station flag.</summary>
    [Key(32)] public bool IsStation { get; set; }
}

[MessagePackObject]
public class SetCityDefenceRequest
{
    [Key(0)] public string RequestId { get; set; } = string.Empty;
    /// <summary>
    /// Mode uses the same 0..6 scale that CityStateResponse reports back in DefenceMode.
    /// </summary>
    [Key(1)] public int Mode { get; set; } // 0 off,1 stun,2 cold,3 slow,4 stop,5 cool,6 weapon
}

[MessagePackObject]
public class SetCityRepairPriceRequest
{
    [Key(0)] public string RequestId { get; set; } = string.Empty;
    /// <summary>
    /// A whole-number price per repair point, matching the int RepairPricePerPoint in the state
    /// reply.
    /// </summary>
    [Key(1)] public int PricePerPoint { get; set; }
}

[MessagePackObject]
public class TurretMountsRequest
{
    [Key(0)] public string RequestId { get; set; } = string.Empty;
    /// <summary>
    /// DeviceKey picks the turret device within CityId's city, and the response echoes it back.
    /// </summary>
    [Key(1)] public string DeviceKey { get; set; } = string.Empty;
    [Key(2)] public int CityId { get; set; }
}

[MessagePackObject]
public class TurretMountsResponse
{
    [Key(0)] public string RequestId { get; set; } = string.Empty;
    [Key(1)] public bool Success { get; set; }
    [Key(2)] public string Message { get; set; } = string.Empty;
    [Key(3)] public string DeviceKey { get; set; } = string.Empty;
    [Key(4)] public string StorageId { get; set; } = string.Empty;
    [Key(5)] public int Slots { get; set; }
    [Key(6)] public string DeviceName { get; set; } = string.Empty;
    [Key(7)] public int AmmoCapacityM3 { get; set; }
    // Parallel mount rows.
    [Key(8)] public string[] StackIds { get; set; } = System.Array.Empty<string>();
    [Key(9)] public int[] DefinitionIds { get; set; } = System.Array.Empty<int>();
    [Key(10)] public int[] Units { get; set; } = System.Array.Empty<int>();
    [Key(11)] public int[] Functions { get; set; } = System.Array.Empty<int>();
    [Key(12)] public string[] Callsigns { get; set; } = System.Array.Empty<string>();
}
