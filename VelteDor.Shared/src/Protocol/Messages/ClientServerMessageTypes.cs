/*
 * Defines the MessagePack message bodies exchanged between client and server: requests, responses,
 * state snapshots and one-off events. Each is a plain property bag; the only logic is two computed
 * flags on ShipActionResult. Every serialized property has an integer Key, so MessagePack writes
 * each object as an array indexed by that number: the wire position comes from the key, not from
 * declaration order, and skipped numbers become nil slots. Several request and response types
 * share a RequestId property, but its type differs between messages (uint, Guid or string), so
 * each pair has to be matched with its own type. Most string, array and list properties default to
 * empty values, so an unset member is sent as an empty value rather than nil.
 */
using System;
using System.Collections.Generic;
using MessagePack;
using VelteDor.Shared.Gameplay;

namespace VelteDor.Shared.Protocol.Messages;

/// <summary>
/// Reports a loot box interaction. LootedStacks and RemainingStacks start as empty arrays, so a
/// failed response that sets only Error still serializes both as zero-length arrays rather than
/// nil.
/// </summary>
[MessagePackObject]
public class LootBoxInteractResponse
{
    [Key(0)] public uint RequestId { get; set; }
    [Key(1)] public bool Success { get; set; }
    [Key(2)] public string Error { get; set; } = string.Empty;
    [Key(3)] public int LootBoxEntityId { get; set; }
    [Key(4)] public DropDestruction.LootItemStack[] LootedStacks { get; set; } = Array.Empty<DropDestruction.LootItemStack>();
    [Key(5)] public DropDestruction.LootItemStack[] RemainingStacks { get; set; } = Array.Empty<DropDestruction.LootItemStack>();
}

/// <summary>
/// Pong repeats Ping's key 0 and key 1 with the same types and adds ServerTimeMsUtc at key 2. A
/// receiver of a Pong therefore has its own send time back: sent at 1000 and received at 1080 gives
/// an 80 ms round trip.
/// </summary>
[MessagePackObject]
public class Ping
{
    [Key(0)] public int Seq { get; set; }
    [Key(1)] public long ClientTimeMsUtc { get; set; }
}

[MessagePackObject]
public class PlayerDestructionEvent
{
    [Key(0)] public int PlayerId { get; set; }
    [Key(1)] public string StationName { get; set; } = string.Empty;
    [Key(2)] public string ServiceProviderId { get; set; } = string.Empty;
    [Key(3)] public float BlastBonusScale { get; set; }
}

/// <summary>
/// Pairs with PlayerReconstructRequest through the same uint RequestId at key 1. It carries current
/// and maximum values for structure, shield and energy, so the receiver can set all three bars from
/// this one message.
/// </summary>
[MessagePackObject]
public class PlayerReconstructAck
{
    [Key(0)] public int PlayerId { get; set; }
    [Key(1)] public uint RequestId { get; set; }
    [Key(2)] public int SectorId { get; set; }
    [Key(3)] public World.WorldPos SpawnPosition { get; set; }
    [Key(4)] public Quatf SpawnRotation { get; set; }
    [Key(5)] public string StationName { get; set; } = string.Empty;
    [Key(6)] public string ServiceProviderId { get; set; } = string.Empty;
    [Key(7)] public float StructureCurrent { get; set; }
    [Key(8)] public float StructureMax { get; set; }
    [Key(9)] public float ShieldCurrent { get; set; }
    [Key(10)] public float ShieldMax { get; set; }
    [Key(11)] public float EnergyCurrentMj { get; set; }
    [Key(12)] public float EnergyCapacityMj { get; set; }
}

[MessagePackObject]
public class PlayerReconstructRequest
{
    [Key(0)] public int PlayerId { get; set; }
    [Key(1)] public uint RequestId { get; set; }
}

[MessagePackObject]
public class Pong
{
    [Key(0)] public int Seq { get; set; }
    [Key(1)] public long ClientTimeMsUtc { get; set; }
    [Key(2)] public long ServerTimeMsUtc { get; set; }
}

[MessagePackObject]
public class PurchaseStoragePacket
{
    [Key(0)] public string BoxName { get; set; } = string.Empty;
    [Key(1)] public Guid RequestId { get; set; }
    [Key(2)] public string ServiceProviderId { get; set; } = string.Empty;
}

/// <summary>
/// IntA, IntB, VecA and StrA are general-purpose slots whose meaning depends on Type. StrA has no
/// initializer, unlike the other string properties here, so it is null and serialized as nil unless
/// a sender sets it.
/// </summary>
[MessagePackObject]
public class ReliableEvent
{
    [Key(0)] public ReliableEventType Type { get; set; }
    [Key(1)] public int ServerTick { get; set; }
    [Key(2)] public int PlayerId { get; set; }
    [Key(3)] public int IntA { get; set; }
    [Key(4)] public int IntB { get; set; }
    [Key(5)] public Vec3f VecA { get; set; }
    [Key(6)] public string StrA { get; set; }
}

[MessagePackObject]
public class RepairRequestPacket
{
    [Key(0)] public string ServiceProviderId { get; set; } = string.Empty;
}

/// <summary>
/// Carries no request id, unlike most other responses here. CreditsCharged and MaterialsText hold
/// the outcome only when Success is true.
/// </summary>
[MessagePackObject]
public class RepairResponsePacket
{
    [Key(0)] public bool Success { get; set; }
    [Key(1)] public string Error { get; set; } = string.Empty;
    [Key(2)] public int CreditsCharged { get; set; }
    [Key(3)] public string MaterialsText { get; set; } = string.Empty;
}

[MessagePackObject]
public class RequestAction
{
    [Key(0)] public int PlayerId { get; set; }
    [Key(1)] public string ActionType { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so an action may be sent with no target at all; the key then holds nil rather than
    /// a default position.
    /// </summary>
    [Key(2)] public World.WorldPos? TargetPosition { get; set; }
}

[MessagePackObject]
public class RequestInventoryPacket
{
    [Key(0)] public Guid RequestId { get; set; }
}

/// <summary>
/// Action is a bare int with no enum. The response echoes Action, BenchKey and the string RequestId
/// at its own keys 3, 4 and 0.
/// </summary>
[MessagePackObject]
public class ResearchBenchRequestPacket
{
    [Key(0)] public string RequestId { get; set; } = string.Empty;
    [Key(1)] public int Action { get; set; }
    [Key(2)] public string BenchKey { get; set; } = string.Empty;
    [Key(3)] public string StackId { get; set; } = string.Empty;
}

[MessagePackObject]
public class ResearchBenchResponsePacket
{
    [Key(0)] public string RequestId { get; set; } = string.Empty;
    [Key(1)] public bool Success { get; set; }
    [Key(2)] public string Error { get; set; } = string.Empty;
    [Key(3)] public int Action { get; set; }
    [Key(4)] public string BenchKey { get; set; } = string.Empty;
    [Key(5)] public bool Active { get; set; }
    [Key(6)] public bool Powered { get; set; }
    [Key(7)] public string ModuleName { get; set; } = string.Empty;
    [Key(8)] public int UsedSamplesGiven { get; set; }
    [Key(9)] public int UsedSamplesNeeded { get; set; }
    [Key(10)] public long SecondsLeft { get; set; }
    [Key(11)] public long CountdownSeconds { get; set; }
    [Key(12)] public int SampleStep { get; set; }
    [Key(13)] public bool SampleUsed { get; set; }
    [Key(14)] public string LearnedName { get; set; } = string.Empty;
    /// <summary>
    /// The Sample lists and the Disk lists are independent properties, and nothing in this type
    /// keeps their lengths equal. Code that reads them together by index must check each list's
    /// count first.
    /// </summary>
    [Key(15)] public List<string> SampleStackIds { get; set; } = new();
    [Key(16)] public List<int> SampleDefinitionIds { get; set; } = new();
    [Key(17)] public List<int> SampleSteps { get; set; } = new();
    [Key(18)] public List<bool> SampleIsUsed { get; set; } = new();
    [Key(19)] public List<int> SampleSeconds { get; set; } = new();
    [Key(20)] public List<string> DiskStackIds { get; set; } = new();
    [Key(21)] public List<string> DiskLabels { get; set; } = new();
}

/// <summary>
/// Has no members, so it serializes as an empty array and its type alone carries the request.
/// </summary>
[MessagePackObject]
public class RequestRocketMagazines
{
}

[MessagePackObject]
public class RocketMagazineEntry
{
    [Key(0)] public string ModuleKey { get; set; } = string.Empty;
    /// <summary>
    /// A byte, so the count sent is limited to 0 through 255.
    /// </summary>
    [Key(1)] public byte RoundsLoaded { get; set; }
    [Key(2)] public int AmmoDefinitionId { get; set; }
    [Key(3)] public long ReloadEndsUtcMs { get; set; }
}

[MessagePackObject]
public class LoadModuleAmmoRequest
{
    [Key(0)] public string ModuleKey { get; set; } = string.Empty;
    [Key(1)] public int AmmoDefinitionId { get; set; }
}

/// <summary>
/// Holds one RocketMagazineEntry per ModuleKey as sent; the list itself does not enforce unique
/// keys.
/// </summary>
[MessagePackObject]
public class RocketMagazinesState
{
    [Key(0)] public List<RocketMagazineEntry> Magazines { get; set; } = new();
}

[MessagePackObject]
public class RocketLaunch
{
    [Key(0)] public int RocketId { get; set; }
    [Key(1)] public int ShooterEntityId { get; set; }
    [Key(2)] public int TargetEntityId { get; set; }
    [Key(3)] public int AmmoDefinitionId { get; set; }
    /// <summary>
    /// Origin is a World.WorldPos, while Forward and the speeds are plain floats and a Vec3f, so
    /// the position and the direction use different types.
    /// </summary>
    [Key(4)] public World.WorldPos Origin { get; set; }
    [Key(5)] public Vec3f Forward { get; set; }
    [Key(6)] public float CruiseSpeed { get; set; }
    [Key(7)] public float LifetimeSeconds { get; set; }
    [Key(8)] public float BoostSpeed { get; set; }
}

[MessagePackObject]
public class RocketDetonate
{
    [Key(0)] public int RocketId { get; set; }
    [Key(1)] public World.WorldPos Position { get; set; }
    [Key(2)] public float BlastRadius { get; set; }
    [Key(3)] public byte Reason { get; set; }
}

[MessagePackObject]
public class ScavengeRequest
{
    [Key(0)] public int WreckEntityId { get; set; }
    [Key(1)] public bool Start { get; set; }
}

[MessagePackObject]
public class ScavengeState
{
    [Key(0)] public int WreckEntityId { get; set; }
    [Key(1)] public int Status { get; set; }
    [Key(2)] public int PoolLeft { get; set; }
    [Key(3)] public float CycleSeconds { get; set; }
}

[MessagePackObject]
public class SectorJumpAck
{
    [Key(0)] public int PlayerId { get; set; }
    [Key(1)] public int NewSectorId { get; set; }
    [Key(2)] public int NewSectorSeed { get; set; }
    [Key(3)] public World.WorldPos SpawnPosition { get; set; }
    [Key(4)] public Quatf SpawnRotation { get; set; }
    [Key(5)] public long ServerTimeMsUtc { get; set; }
    [Key(6)] public int ServerTick { get; set; }
}

[MessagePackObject]
public class SectorJumpRequest
{
    [Key(0)] public int PlayerId { get; set; }
    [Key(1)] public int TargetSectorId { get; set; }
    [Key(2)] public long ClientTimeMsUtc { get; set; }
}

[MessagePackObject]
public class SectorServiceAreasRequest
{
    [Key(0)] public int SectorId { get; set; }
}

/// <summary>
/// Wraps the list of areas that answers a SectorServiceAreasRequest; an empty list is a valid
/// value.
/// </summary>
[MessagePackObject]
public class SectorServiceAreasPacket
{
    [Key(0)] public List<ServiceAreaDto> Areas { get; set; } = new();
}

[MessagePackObject]
public class ServiceAreaDto
{
    [Key(0)] public string ServiceProviderId { get; set; } = string.Empty;
    [Key(1)] public string DisplayName { get; set; } = string.Empty;
    [Key(2)] public World.WorldPos Pos { get; set; }
    /// <summary>
    /// Keys jump from 2 to 5, so keys 3 and 4 are encoded as nil placeholders. Renumbering Radius
    /// or Services would move them on the wire and break peers that use the current numbering.
    /// </summary>
    [Key(5)] public float Radius { get; set; }
    [Key(6)] public List<string> Services { get; set; } = new();
}

[MessagePackObject]
public class ServiceProviderRequest
{
    [Key(0)] public int PlayerId { get; set; }
    [Key(1)] public string RequestId { get; set; } = string.Empty;
    [Key(2)] public World.WorldPos Pos { get; set; }
}

[MessagePackObject]
public class ServiceProviderInfo
{
    [Key(0)] public string RequestId { get; set; } = string.Empty;
    [Key(1)] public string ServiceProviderId { get; set; } = string.Empty;
    [Key(2)] public string DisplayName { get; set; } = string.Empty;
    [Key(3)] public float ServiceRadius { get; set; }
    [Key(4)] public List<string> Services { get; set; } = new();
}

[MessagePackObject]
public class ShipActionRequest
{
    [Key(0)] public int PlayerId { get; set; }
    [Key(1)] public uint RequestId { get; set; }
    [Key(2)] public ShipActionType Action { get; set; }
    [Key(3)] public byte SlotIndex { get; set; }
    [Key(4)] public string ModuleName { get; set; } = string.Empty;
    [Key(5)] public int TargetEntityId { get; set; }
    /// <summary>
    /// Defaults to 1, so a request built without setting it asks for one unit rather than zero.
    /// </summary>
    [Key(6)] public int ClusterCount { get; set; } = 1;
    /// <summary>
    /// Key 14 is declared out of order, but its position on the wire comes from the key alone. Keys
    /// 9 and 10 are unused, so the array is written with 16 slots (keys 0 to 15) and holds nil in
    /// the gaps.
    /// </summary>
    [Key(14)] public byte[] DnaModuleIndices { get; set; } = Array.Empty<byte>();
    [Key(7)] public int AmmoDefinitionId { get; set; }
    [Key(8)] public World.WorldPos AimOrigin { get; set; }
    /// <summary>
    /// The aim direction is sent as three separate floats at keys 11 to 13 rather than as a Vec3f,
    /// alongside AimOrigin at key 8.
    /// </summary>
    [Key(11)] public float AimForwardX { get; set; }
    [Key(12)] public float AimForwardY { get; set; }
    [Key(13)] public float AimForwardZ { get; set; }
    [Key(15)] public float[] MuzzleOrigins { get; set; } = Array.Empty<float>();
}

[MessagePackObject]
public class ShipActionResult
{
    /// <summary>
    /// Uses the same uint RequestId type as ShipActionRequest, which is what lets a result be
    /// paired with the action that caused it.
    /// </summary>
    [Key(0)] public uint RequestId { get; set; }
    [Key(1)] public bool Success { get; set; }
    [Key(2)] public ShipActionError Error { get; set; }
    [Key(3)] public float EnergyCurrentMj { get; set; }
    [Key(4)] public float EnergyCapacityMj { get; set; }
    [Key(5)] public float StructureCurrent { get; set; }
    [Key(6)] public float StructureMax { get; set; }
    [Key(7)] public float ShieldCurrent { get; set; }
    [Key(8)] public float ShieldMax { get; set; }
    [Key(9)] public int TargetEntityId { get; set; }
    [Key(10)] public float DamageDealt { get; set; }
    [Key(11)] public float TargetStructureCurrent { get; set; }
    [Key(12)] public float TargetStructureMax { get; set; }
    [Key(13)] public float TargetShieldCurrent { get; set; }
    [Key(14)] public float TargetShieldMax { get; set; }
    [Key(15)] public bool TargetDestroyed { get; set; }
    [Key(16)] public string TargetDisplayName { get; set; } = string.Empty;
    [Key(17)] public float Current_Heat { get; set; }
    [Key(18)] public float Thermal_Capacity { get; set; }
    [Key(19)] public float Net_Heat_Rate { get; set; }
    [Key(20)] public ThermalState ThermalState { get; set; }
    [Key(21)] public long HarvestRespawnUtcMs { get; set; }
    /// <summary>The tutorial asteroid just spawned for the pilot, and when it expires (Unix ms).</summary>
    [Key(22)] public AsteroidData TutorialAsteroidSpawn { get; set; }
    [Key(23)] public long TutorialAsteroidExpiresUtcMs { get; set; }
    [Key(24)] public uint WeaponHitMask { get; set; }
    [Key(25)] public byte WeaponFiredCount { get; set; }
    [Key(26)] public byte RoundsLoaded { get; set; }

    /// <summary>
    /// Marked IgnoreMember, so it is never sent and is recomputed from the received fields. All
    /// three conditions must hold: Success true, TargetEntityId 12 and DamageDealt 0 gives false,
    /// and TargetEntityId 0 with DamageDealt 5 also gives false.
    /// </summary>
    [IgnoreMember]
    public bool HasCombatHit => Success && TargetEntityId > 0 && DamageDealt > 0f;
    /// <summary>
    /// Requires Success, a positive DamageDealt, and a TargetEntityId that
    /// Combat.AsteroidEntityIds.TryParseEntityId accepts; the parsed value is discarded. The
    /// &amp;&amp; short-circuits, so when Success is false the parse is not called at all.
    /// </summary>
    [IgnoreMember]
    public bool HasHarvestHit => Success && Combat.AsteroidEntityIds.TryParseEntityId(TargetEntityId, out _) && DamageDealt > 0f;
}

[MessagePackObject]
public class ShipPartWearRequest
{
    [Key(0)] public int ShipSlotId { get; set; }
}

[MessagePackObject]
public class ShipPartWearResponse
{
    // Parallel arrays for MessagePack: part slot key, worn minutes (float), lasts minutes (float).
    [Key(0)] public string[] PartKeys { get; set; } = new string[0];
    /// <summary>
    /// The three arrays start empty, and nothing here makes them equal in length; a reader should
    /// bound any index by the shortest array.
    /// </summary>
    [Key(1)] public float[] WornMinutes { get; set; } = new float[0];
    [Key(2)] public float[] LastsMinutes { get; set; } = new float[0];
}

[MessagePackObject]
public class ShipStatsSnapshot
{
    [Key(0)] public float Mass { get; set; }
    [Key(1)] public float Thrust { get; set; }
    [Key(2)] public float MaxSpeed { get; set; }
    [Key(3)] public float MaxStructure { get; set; }
    [Key(4)] public float MaxShield { get; set; }
    [Key(5)] public float EnergyCapacity { get; set; }
    [Key(6)] public float CurrentEnergy { get; set; }
    [Key(7)] public float EnergyGen { get; set; }
    [Key(8)] public float EnergyDrain { get; set; }
    [Key(9)] public float PassiveEnergyDrain { get; set; }
    [Key(10)] public float ResistancePem { get; set; }
    [Key(11)] public float ResistanceKinetic { get; set; }
    [Key(12)] public float ResistanceHeat { get; set; }
    [Key(13)] public float StorageCapacity { get; set; }
    [Key(14)] public float HarvestSpeed { get; set; }
    [Key(15)] public float CurrentStructure { get; set; }
    [Key(16)] public float CurrentShield { get; set; }
    [Key(17)] public float Thermal_Capacity { get; set; }
    [Key(18)] public float Current_Heat { get; set; }
    [Key(19)] public float Heat_Generation_Passive { get; set; }
    /// <summary>
    /// Key 25 sits between keys 19 and 20 in the source but is encoded last. The highest key is 25,
    /// so the object is written as a 26-element array.
    /// </summary>
    [Key(25)] public float Active_Heat_Generation_Rate { get; set; }
    [Key(20)] public float Cooling_Capacity_Rate { get; set; }
    [Key(21)] public float Net_Heat_Rate { get; set; }
    [Key(22)] public ThermalState ThermalState { get; set; }
    [Key(23)] public float RadiationCapacity { get; set; }
    [Key(24)] public float CurrentRadiation { get; set; }
}

/// <summary>
/// Spin and drift are sent as separate per-axis floats, with DurationSeconds giving how long the
/// effect lasts.
/// </summary>
[MessagePackObject]
public class ShipTumble
{
    [Key(0)] public int TargetPlayerId { get; set; }
    [Key(1)] public int SourceEntityId { get; set; }
    [Key(2)] public float SpinX { get; set; }
    [Key(3)] public float SpinY { get; set; }
    [Key(4)] public float SpinZ { get; set; }
    [Key(5)] public float DriftX { get; set; }
    [Key(6)] public float DriftY { get; set; }
    [Key(7)] public float DriftZ { get; set; }
    [Key(8)] public float DurationSeconds { get; set; }
}

/// <summary>
/// The destination is sent as three long components and three float components rather than as a
/// World.WorldPos. All six are needed to describe one destination.
/// </summary>
[MessagePackObject]
public class DeployDriveRequest
{
    [Key(0)] public string RequestId { get; set; } = string.Empty;
    [Key(1)] public int DefinitionId { get; set; }
    [Key(2)] public long DestCx { get; set; }
    [Key(3)] public long DestCy { get; set; }
    [Key(4)] public long DestCz { get; set; }
    [Key(5)] public float DestOx { get; set; }
    [Key(6)] public float DestOy { get; set; }
    [Key(7)] public float DestOz { get; set; }
}

/// <summary>
/// EntityId has the same int type as ActivateDriveRequest.EntityId. Success and Error report the
/// outcome; Error stays empty unless a sender sets it.
/// </summary>
[MessagePackObject]
public class DeployDriveResponse
{
    [Key(0)] public bool Success { get; set; }
    [Key(1)] public string Error { get; set; } = string.Empty;
    [Key(2)] public int EntityId { get; set; }
}

[MessagePackObject]
public class ActivateDriveRequest
{
    [Key(0)] public int EntityId { get; set; }
}
