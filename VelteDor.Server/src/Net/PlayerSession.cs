using System.Collections.Concurrent;
using VelteDor.Shared.Flight;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Items;
using VelteDor.Shared.World;
using VelteDor.Shared.Protocol;

namespace VelteDor.Server.Net;

/// <summary>
/// Live state held for every connected player.
/// </summary>
public class PlayerSession
{
    /// <summary>Per-player flight legality state; not started until the first sample.</summary>
    public VelteDor.Shared.Flight.LegalityState Legality;
    /// <summary>
    /// PlayerId and AccountId are separate; only a non-empty AccountId marks the session as
    /// authenticated.
    /// </summary>
    public int PlayerId { get; set; }
    public Guid AccountId { get; set; }
    public string AccessToken { get; set; }
    public string PlayerName { get; set; } = string.Empty;

    public UserRole Role { get; set; }

    /// <summary>Current sector the player lives in.</summary>
    public int CurrentSectorId { get; set; }

    public DateTime LastHeardUtc { get; set; }
    public InputButtons Buttons { get; set; } = InputButtons.None;
    public int LastCmdId { get; set; }

    // --- Movement state ---
    public int ClientTick { get; set; }
    public DateTime LastInputTime { get; set; }
    public WorldPos? LastWorldPosition { get; set; }
    /// <summary>
    /// Convenience view over LastWorldPosition; setting it replaces the world position through a
    /// conversion.
    /// </summary>
    public Vec3f? LastPosition { get => WorldPosConvert.ToVec3f(LastWorldPosition); set => LastWorldPosition = WorldPosConvert.ToWorld(value); }
    public DateTime LastMoveTime { get; set; }

    /// <summary>Authoritative simulation position.</summary>
    public WorldPos WorldPosition { get; set; }
    /// <summary>
    /// Tells a real position apart from a WorldPosition left at its default.
    /// </summary>
    public bool HasKnownPosition { get; set; }
    public SystemAddress? CurrentSystem { get; set; }

    /// <summary>Simulation coordinates of <see cref="WorldPosition"/>.</summary>
    public Vec3f Position { get => WorldPosConvert.ToVec3f(WorldPosition); set => WorldPosition = WorldPosConvert.ToWorld(value); }
    /// <summary>The horizontal (X, Z) part of <see cref="Position"/>, for flat distance checks.</summary>
    public System.Numerics.Vector2 Position2D => new(Position.X, Position.Z);
    public Quatf Rotation { get; set; }
    public Vec3f Velocity { get; set; } = new Vec3f(0, 0, 0);

    /// <summary>Entity id of the hull the player is docked to, if any.</summary>
    public int? DockedToEntityId { get; set; }

    /// <summary>Hull position at the moment the player docked.</summary>
    public WorldPos DockAnchorPosition { get; set; }

    /// <summary>True while the player is in the tutorial.</summary>
    public bool TutorialInProgress { get; set; }

    public bool HasTutorialSpawnAnchor { get; set; }

    public Vec3f TutorialSpawnAnchor { get; set; }

    public Vec3f TutorialSpawnForward { get; set; }

    /// <summary>
    /// True while a tutorial asteroid is anchored near the player, paired with
    /// <see cref="TutorialAsteroidExpiresUtc"/> as a wall-clock safeguard.
    /// </summary>
    public bool TutorialAsteroidActive { get; set; }
    public int TutorialAsteroidStonesGranted { get; set; }
    /// <summary>
    /// An expired safeguard lets the anchored asteroid be cleared even if the tutorial step never
    /// finishes.
    /// </summary>
    public DateTime? TutorialAsteroidExpiresUtc { get; set; }

    /// <summary>
    /// The NPC ship the tutorial asks the player to bring down — 0 if none is committed for them
    /// right now.
    /// </summary>
    public int TutorialPracticeTargetEntityId { get; set; }
    /// <summary>Wall-clock safeguard for an uncompleted practice target.</summary>
    public DateTime? TutorialPracticeTargetExpiresUtc { get; set; }

    public float MoveX { get; set; }
    public float MoveY { get; set; }

    /// <summary>Last yaw/pitch the client reported.</summary>
    public float Yaw { get; set; }
    public float Pitch { get; set; }

    // --- Teleport gate ---
    public bool AllowedTeleport { get; set; }
    /// <summary>Wall-clock ceiling on the current <see cref="AllowedTeleport"/> window.</summary>
    public DateTime? TeleportExpiry { get; set; }

    // --- Movement controller ---
    public MovementMode MoveMode { get; set; }
    public DateTime MoveModeSinceUtc { get; set; }
    public MovementMode GraceMode { get; set; }
    /// <summary>
    /// MinValue means no grace window is active and no drive cooldown is running.
    /// </summary>
    public DateTime GraceUntilUtc { get; set; } = DateTime.MinValue;
    public DateTime NextDriveAllowedUtc { get; set; } = DateTime.MinValue;

    public DateTime DriveClientActiveSeenUtc { get; set; } = DateTime.MinValue;

    public WorldPos? DriveRouteStart { get; set; }
    public WorldPos? DriveRouteDestination { get; set; }

    /// <summary>Last sample velocity.</summary>
    public Vec3f LastSampleVelocity { get; set; }

    /// <summary>Measured speed (m/s).</summary>
    public float MeasuredSpeedMps { get; set; }

    /// <summary>
    /// Counted per session, so they reset when the player reconnects.
    /// </summary>
    public int SuspiciousFindings { get; set; }
    public DateTime LastSuspiciousLogUtc { get; set; } = DateTime.MinValue;

    public int LegalityStrikes { get; set; }
    public DateTime LastLegalityStrikeUtc { get; set; } = DateTime.MinValue;

    public bool StaffExemptLogged { get; set; }

    /// <summary>GM cheat flags for this session.</summary>
    public GmCheatFlags GmCheats { get; set; } = GmCheatFlags.None;

    public float BurnAccum { get; set; }

    public float BurnAccumSeconds { get; set; }

    public float IntervalBurn { get; set; }

    public WorldPos? TeleportTargetWorld { get; set; }
    /// <summary>
    /// View over TeleportTargetWorld; a null value clears the world target.
    /// </summary>
    public Vec3f? TeleportTarget
    {
        get => WorldPosConvert.ToVec3f(TeleportTargetWorld);
        set => TeleportTargetWorld = WorldPosConvert.ToWorld(value);
    }

    /// <summary>
    /// Paired with ActivityStateChangedAt, which stays null until the first change.
    /// </summary>
    public byte ApprovedActivityState { get; set; }
    public DateTime? ActivityStateChangedAt { get; set; }

    /// <summary>
    /// Tokens and names may be set before login; only a non-empty AccountId counts.
    /// </summary>
    public bool IsAuthenticated => AccountId != Guid.Empty;

    /// <summary>True once this account has been granted the first-login starter package.</summary>
    public bool StarterPackageClaimed { get; set; }

    /// <summary>True once the client has finished local zone load for the current zone.</summary>
    public bool IsReady { get; set; }

    /// <summary>Unix ms of the last accepted ship switch.</summary>
    public long LastShipSwitchUtcMs { get; set; }

    public bool AwaitingReconstruction { get; set; }
    public bool DestructionRespawnInProgress { get; set; }

    /// <summary>True when the hull is destroyed.</summary>
    public bool IsDestroyed { get; set; }

    // --- Server-owned ship energy and thermal totals ---
    public float EnergyGen { get; set; } = 0f;
    public float EnergyDrain { get; set; } = 0f;
    public float EngineEnergyDrain { get; set; } = 0f;

    // Thermal simulation state
    public float Current_Heat { get; set; } = 0f;
    public float Heat_Generation_Passive { get; set; } = 0f;
    public float Active_Heat_Generation_Rate { get; set; } = 0f;
    public float Net_Heat_Rate { get; set; } = 0f;
    public ThermalState ThermalState { get; set; } = ThermalState.Nominal;
    public DateTime SupercriticalFailureAtUtc { get; set; } = DateTime.MinValue;
    public DateTime NextThermalMalfunctionUtc { get; set; } = DateTime.MinValue;
    public DateTime ThermalModuleDisabledUntilUtc { get; set; } = DateTime.MinValue;

    public string ThermalDisabledModuleName { get; set; } = string.Empty;

    public HashSet<string> ThermalNonEssentialModuleNames { get; } = new(
        StringComparer.OrdinalIgnoreCase);

    // --- Hull durability ---
    public float MaxStructure { get; set; } = 0f;
    public float MaxShield { get; set; } = 0f;
    public float CurrentStructure { get; set; } = 0f;
    public float CurrentShield { get; set; } = 0f;
    public float Mass { get; set; } = 0f;
    public float Thrust { get; set; } = 0f;
    public float MaxSpeed { get; set; } = 0f;

    // --- Speed checks ---
    public int SpeedViolationStrikes { get; set; }
    public DateTime LastSpeedViolationUtc { get; set; }
    public InputButtons PreviousButtons { get; set; }

    public float EnergyCapacity { get; set; } = 1000f;
    public float CurrentEnergy { get; set; } = 1000f;

    public float Thermal_Capacity { get; set; } = 1000f;
    public float Cooling_Capacity_Rate { get; set; } = 20f;

    public int MovesRejected { get; set; } = 0;

    public int SectorSeed { get; set; }

    /// <summary>Sequence byte for the next outgoing weapon fire packet.</summary>
    public byte WeaponFireSeq { get; set; } = 0;

    public int LastFireTargetEntityId { get; set; }
    public int LastFireAmmoDefId { get; set; }
    public uint LastFireHitMask { get; set; }
    public byte LastFireShotCount { get; set; }
    public DateTime LastVisualFireUtc { get; set; } = DateTime.MinValue;

    public DateTime LastWeaponFireUtc { get; set; } = DateTime.MinValue;

    public DateTime LastBarrelExitClientUploadUtc { get; set; } = DateTime.MinValue;

    /// <summary>
    /// The ordered FIFO of every unresolved client-initiated activation.
    /// </summary>
    public List<PendingFireEvent> PendingFireEvents { get; } = new();
    /// <summary>
    /// Collection expressions here and below start each session with an empty collection.
    /// </summary>
    public Dictionary<byte, Vec3f> BarrelExitOffsetsFromShip { get; } = [];
    public DateTime LastBarrelExitZoneBroadcastUtc { get; set; } = DateTime.MinValue;

    public Dictionary<int, DateTime> TaggedNpcUtcByEntityId { get; } = new();
    public Dictionary<int, NpcSendState> NpcSendStates { get; } = new();

    public int LastPrimaryFireTick { get; set; }
    public int LastSecondaryFireTick { get; set; }
    public int LastSkillTick { get; set; }
    public int LastScanPulseTick { get; set; }

    public float ResistancePem { get; set; }
    public float ResistanceKinetic { get; set; }
    public float ResistanceHeat { get; set; }
    public float RadiationCapacity { get; set; }
    public float CurrentRadiation { get; set; }

    /// <summary>Storage ids known to this session.</summary>
    public HashSet<string> KnownStorageIds { get; set; } = new();

    public List<ItemInstance> Inventory { get; set; } = [];
    public string ActiveStorageId { get; set; } = string.Empty;

    /// <summary>
    /// Move-acceptance token bucket for inventory/storage actions; see <see cref="InventoryMoveLimits"/>.
    /// </summary>
    public double MoveTokens { get; set; } = InventoryMoveLimits.BucketCapacity;
    /// <summary>
    /// Starts at creation time so a new session begins with a full bucket and gains no refill for
    /// time before it existed.
    /// </summary>
    public DateTime MoveTokensRefilledAt { get; set; } = DateTime.UtcNow;
    public string ShipVisualDNA { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to ship 1 until a ship switch sets it.
    /// </summary>
    public int ActiveShipId { get; set; } = 1;

    public string HomeServiceProviderId { get; set; } = "SP0000001";

    public HashSet<int> NearbyCitiesSent { get; } = new();
    public HashSet<string> SubscribedCells { get; } = new();
    public HashSet<int> DynamicAsteroidsSent { get; } = new();
    /// <summary>
    /// Concurrent, unlike the other sent-sets, so it can be written from more than one thread.
    /// </summary>
    public ConcurrentDictionary<int, DateTime> AsteroidSpinsSentUtc { get; } = new();

    /// <summary>Speed multiplier; 1.0 is normal.</summary>
    public float SpeedMultiplier { get; set; } = 1.0f;

    /// <summary>
    /// Lock object for death handling, so one destruction is handled at a time.
    /// </summary>
    public object DeathLock { get; } = new object();

    /// <summary>Per-peer visual-packet send count.</summary>
    public Dictionary<int, int> PeerVisualSendCounts { get; set; } = new();

    /// <summary>Last weapon fire tick, keyed per module.</summary>
    public Dictionary<string, int> LastWeaponFireTickByModule { get; } = new Dictionary<string, int>(StringComparer.Ordinal);
    /// <summary>
    /// Keyed ordinally by module name; names differing only in case are separate entries.
    /// </summary>
    public Dictionary<string, int> LastHarvestTickByModule { get; } = new Dictionary<string, int>(StringComparer.Ordinal);

    /// <summary>
    /// Tracks the loaded ammo state for each weapon module.
    /// </summary>
    public Dictionary<string, int> RocketsLoadedByModule { get; } = new Dictionary<string, int>(StringComparer.Ordinal);
    /// <summary>
    /// Kept apart from RocketsLoadedByModule so rocket and other ammo counts do not mix.
    /// </summary>
    public Dictionary<string, int> LoadedAmmoByModule { get; } = new Dictionary<string, int>(StringComparer.Ordinal);

    /// <summary>
    /// Tracks when the next reload operation finishes for a given module.
    /// </summary>
    public Dictionary<string, int> ReloadReadyTickByModule { get; } = new Dictionary<string, int>(StringComparer.Ordinal);
}

/// <summary>
/// Per-NPC send bookkeeping for one player, held in NpcSendStates.
/// </summary>
public sealed class NpcSendState
{
    public DateTime LastSentUtc;
    public int DnaSends;
    public long LastDnaSlot;
}

/// <summary>One client-initiated weapon activation awaiting resolution.</summary>
public readonly struct PendingFireEvent
{
    /// <summary>
    /// Captured when fired so resolution uses the activation's target and ammo even if the player
    /// changes them later.
    /// </summary>
    public int TargetEntityId { get; }
    public int AmmoDefId { get; }
    public uint HitMask { get; }
    /// <summary>
    /// The array is shared, not copied; changing it changes the queued event.
    /// </summary>
    public int[] ModuleIndices { get; }
    public int BurstIndex { get; }
    public int ShotIndexInBurst { get; }
    public PendingFireEvent(int targetEntityId, int ammoDefId, uint hitMask, int[] moduleIndices,
        int burstIndex = 0, int shotIndexInBurst = 0)
        => (TargetEntityId, AmmoDefId, HitMask, ModuleIndices, BurstIndex, ShotIndexInBurst) =
            (targetEntityId, ammoDefId, hitMask, moduleIndices, burstIndex, shotIndexInBurst);
}
