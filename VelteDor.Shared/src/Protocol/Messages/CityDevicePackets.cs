/*
 * Defines the MessagePack wire contracts for city device traffic: repairing a device, restarting
 * the city anchor, setting gravity, renaming the city, saving its DNA, driving the refinery and
 * querying a single machine. Every class uses integer keys, so each property is written at the
 * array position its key names, and changing or reusing a key breaks exchange between sides built
 * with different layouts. Requests and responses both carry a RequestId, so a reply can be matched
 * to its request by that value. Responses report a success flag and message, and return bulk state
 * as parallel arrays rather than nested objects.
 */
namespace VelteDor.Shared.Protocol.Messages;

using MessagePack;

[MessagePackObject]
public class RepairDeviceRequest
{
    [Key(0)] public string RequestId { get; set; } = string.Empty;
    [Key(1)] public string DeviceKey { get; set; } = string.Empty;
    [Key(2)] public int CityId       { get; set; }
    /// <summary>
    /// Start is a plain flag; the outcome comes back in RepairDeviceResponse.Started, alongside
    /// Percent and Seconds.
    /// </summary>
    [Key(3)] public bool Start       { get; set; }
}

[MessagePackObject]
public class RepairDeviceResponse
{
    [Key(0)] public string RequestId { get; set; } = string.Empty;
    [Key(1)] public bool Success    { get; set; }
    [Key(2)] public string Message  { get; set; } = string.Empty;
    [Key(3)] public string DeviceKey { get; set; } = string.Empty;
    [Key(4)] public int Percent     { get; set; }
    [Key(5)] public bool Started    { get; set; }
    [Key(6)] public float Seconds   { get; set; }
}

[MessagePackObject]
public class RestartCityAnchorRequest
{
    [Key(0)] public string RequestId { get; set; } = string.Empty;
}

[MessagePackObject]
public class SetCityGravityRequest
{
    [Key(0)] public string RequestId { get; set; } = string.Empty;
    /// <summary>
    /// Gravity travels as a radius and three separate up-axis floats rather than a vector type, so
    /// each component keeps its own key.
    /// </summary>
    [Key(1)] public float RadiusM    { get; set; }
    [Key(2)] public float UpX        { get; set; }
    [Key(3)] public float UpY        { get; set; }
    [Key(4)] public float UpZ        { get; set; }
}

[MessagePackObject]
public class RenameCityRequest
{
    [Key(0)] public string RequestId { get; set; } = string.Empty;
    [Key(1)] public string NewName   { get; set; } = string.Empty;
}

[MessagePackObject]
public class SaveCityDnaRequest
{
    [Key(0)] public string RequestId { get; set; } = string.Empty;
    [Key(1)] public string CityDna   { get; set; } = string.Empty;
}

[MessagePackObject]
public class RefineryRequest
{
    [Key(0)] public string RequestId { get; set; } = string.Empty;
    /// <summary>
    /// The packet does not tie fields to particular Action values; fields a given action leaves
    /// unset keep their defaults of empty string or zero.
    /// </summary>
    [Key(1)] public int Action       { get; set; }
    [Key(2)] public string Machine   { get; set; } = string.Empty;
    [Key(3)] public string Output    { get; set; } = string.Empty;
    [Key(4)] public int Batches      { get; set; }
    [Key(5)] public int JobId        { get; set; }
}

[MessagePackObject]
public class RefineryResponse
{
    [Key(0)] public string RequestId { get; set; } = string.Empty;
    [Key(1)] public bool Success { get; set; }
    [Key(2)] public string Message { get; set; } = string.Empty;
    [Key(3)] public int CityId { get; set; }
    /// <summary>
    /// MachineNames, MachineRunning and MachineTotal are parallel arrays indexed per machine, so
    /// MachineNames[1], MachineRunning[1] and MachineTotal[1] all describe the same machine, and
    /// writers must keep the three the same length. Arrays default to empty rather than null, so
    /// readers see zero entries instead of null.
    /// </summary>
    [Key(4)] public string[] MachineNames { get; set; } = new string[0];
    [Key(5)] public int[] MachineRunning { get; set; } = new int[0];
    [Key(6)] public int[] MachineTotal { get; set; } = new int[0];
    /// <summary>
    /// Keys 7 through 13, together with 16 through 18, are the per-job arrays: JobIds[i],
    /// JobMachines[i], JobOutputs[i] and the rest, including JobNotes, JobRuns and JobRunsDone at
    /// the higher keys, all describe job i, so they must be filled in the same order and to the
    /// same length.
    /// </summary>
    [Key(7)] public int[] JobIds { get; set; } = new int[0];
    [Key(8)] public string[] JobMachines { get; set; } = new string[0];
    [Key(9)] public string[] JobOutputs { get; set; } = new string[0];
    [Key(10)] public int[] JobBatches { get; set; } = new int[0];
    [Key(11)] public int[] JobStates { get; set; } = new int[0];
    [Key(12)] public int[] JobSecondsLeft { get; set; } = new int[0];
    [Key(13)] public int[] JobPercent { get; set; } = new int[0];
    /// <summary>
    /// StockNames and StockUnits pair up by index, so StockNames[0] is counted by StockUnits[0].
    /// </summary>
    [Key(14)] public string[] StockNames { get; set; } = new string[0];
    [Key(15)] public int[] StockUnits { get; set; } = new int[0];
    [Key(16)] public string[] JobNotes { get; set; } = new string[0];
    [Key(17)] public int[] JobRuns { get; set; } = new int[0];
    [Key(18)] public int[] JobRunsDone { get; set; } = new int[0];
}

[MessagePackObject]
public class MachineRequest
{
    [Key(0)] public string RequestId { get; set; } = string.Empty;
    [Key(1)] public string DroneStackId { get; set; } = string.Empty;
    [Key(2)] public string DeviceKey   { get; set; } = string.Empty;
    [Key(3)] public int CityId         { get; set; }
    [Key(4)] public int Action         { get; set; }
    [Key(5)] public string StackId     { get; set; } = string.Empty;
    [Key(6)] public int Units          { get; set; }
    [Key(7)] public string Output      { get; set; } = string.Empty;
    [Key(8)] public int Batches        { get; set; }
}

[MessagePackObject]
public class MachineResponse
{
    [Key(0)] public string RequestId { get; set; } = string.Empty;
    [Key(1)] public bool Success { get; set; }
    [Key(2)] public string Message { get; set; } = string.Empty;
    [Key(3)] public string DeviceKey { get; set; } = string.Empty;
    // machine identity / state
    [Key(4)] public string Machine { get; set; } = string.Empty;
    [Key(5)] public bool Powered   { get; set; }
    [Key(6)] public bool Busy      { get; set; }
    [Key(7)] public int RunState   { get; set; }
    [Key(8)] public string RunOutput { get; set; } = string.Empty;
    [Key(9)] public int RunBatches { get; set; }
    [Key(10)] public int RunPercent { get; set; }
    /// <summary>
    /// RunSecondsLeft defaults to -1 rather than 0, so a response that never sets it can be told
    /// apart from a run with zero seconds left.
    /// </summary>
    [Key(11)] public int RunSecondsLeft { get; set; } = -1;
    // capacities + inventories (parallel arrays)
    [Key(12)] public double HopperCapacity { get; set; }
    [Key(13)] public double HopperUsed     { get; set; }
    [Key(14)] public double OutputCapacity { get; set; }
    [Key(15)] public double OutputUsed     { get; set; }
    [Key(16)] public double CargoCapacity  { get; set; }
    [Key(17)] public double CargoUsed      { get; set; }
    [Key(18)] public string[] HopperStackIds { get; set; } = new string[0];
    [Key(19)] public int[] HopperDefinitionIds { get; set; } = new int[0];
    [Key(20)] public int[] HopperUnits { get; set; } = new int[0];
    [Key(21)] public string[] OutputStackIds { get; set; } = new string[0];
    [Key(22)] public int[] OutputDefinitionIds { get; set; } = new int[0];
    [Key(23)] public int[] OutputUnits { get; set; } = new int[0];
    [Key(24)] public string[] CargoStackIds { get; set; } = new string[0];
    [Key(25)] public int[] CargoDefinitionIds { get; set; } = new int[0];
    [Key(26)] public int[] CargoUnits { get; set; } = new int[0];
    [Key(27)] public double WaterStored { get; set; }
    [Key(28)] public double WaterCapacity { get; set; }
    [Key(29)] public int ReactorTotal { get; set; }
    [Key(30)] public int ReactorRunning { get; set; }
    [Key(31)] public double FuelStored { get; set; }
    [Key(32)] public double FuelCapacity { get; set; }
    [Key(33)] public double WasteStored { get; set; }
    [Key(34)] public double WasteCapacity { get; set; }
    /// <summary>
    /// The four WaterSource arrays are parallel, with one entry per source, so WaterSourceNames[2]
    /// matches WaterSourceUnits[2], WaterSourceCapacities[2] and WaterSourceDistances[2].
    /// </summary>
    [Key(35)] public string[] WaterSourceNames { get; set; } = new string[0];
    [Key(36)] public double[] WaterSourceUnits { get; set; } = new double[0];
    [Key(37)] public double[] WaterSourceCapacities { get; set; } = new double[0];
    [Key(38)] public double[] WaterSourceDistances { get; set; } = new double[0];
    /// <summary>
    /// The energy, network and power-line fields end the layout at key 48, so any new field must
    /// take a key above 48 to leave existing positions unchanged.
    /// </summary>
    [Key(39)] public double EnergyStored { get; set; }
    [Key(40)] public double EnergyCapacity { get; set; }
    [Key(41)] public double EnergyIncoming { get; set; }
    [Key(42)] public double EnergyPull { get; set; }
    [Key(43)] public double EnergyAnchor { get; set; }
    [Key(44)] public int EnergyBanks { get; set; }
    [Key(45)] public double NetworkStored { get; set; }
    [Key(46)] public double NetworkCapacity { get; set; }
    [Key(47)] public bool PowerConnected { get; set; }
    [Key(48)] public string[] PowerLines { get; set; } = new string[0];
}
