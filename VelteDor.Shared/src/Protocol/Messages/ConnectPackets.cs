/*
 * Defines the connection handshake: the client sends ConnectHello with its protocol version,
 * identity, requested sector and clock, and the server answers with ConnectAccept. The reply
 * carries the assigned player, the tick and snapshot rates, the sector, the spawn pose, ship data
 * and the world seeds. Each side sends its own UTC millisecond time, which lets a clock offset be
 * computed.
 */
namespace VelteDor.Shared.Protocol.Messages;

using MessagePack;
using VelteDor.Shared.World;

[MessagePackObject]
public class ConnectHello
{
    [Key(0)] public int ProtocolVersion { get; set; }
    [Key(1)] public string ClientId { get; set; } = string.Empty;
    [Key(2)] public string PlayerName { get; set; } = string.Empty;
    /// <summary>
    /// RequestedSectorId defaults to 1 when the client does not set one.
    /// </summary>
    [Key(3)] public int RequestedSectorId { get; set; } = 1;
    [Key(4)] public long ClientTimeMsUtc { get; set; }

    [Key(5)] public string? AccessToken { get; set; }

    /// <summary>Reserved / legacy field kept for MessagePack layout stability. Do not overload for login.</summary>
    [Key(6)] public bool Reserved6 { get; set; }

    /// <summary>The account is still in the tutorial, so the server keeps it in the tutorial region.</summary>
    [Key(7)] public bool TutorialInProgress { get; set; }
}

[MessagePackObject]
public class ConnectAccept
{
    [Key(0)] public int ProtocolVersion { get; set; }
    [Key(1)] public int PlayerId { get; set; }
    [Key(2)] public int ServerTickRateHz { get; set; } = 30;
    [Key(3)] public int SnapshotRateHz { get; set; } = 15;
    [Key(4)] public int SectorId { get; set; }
    [Key(5)] public int SectorSeed { get; set; }
    [Key(6)] public long ServerTimeMsUtc { get; set; }
    [Key(7)] public int ServerTickAtSend { get; set; }
    [Key(8)] public WorldPos SpawnPosition { get; set; }
    [Key(9)] public Quatf SpawnRotation { get; set; }
    /// <summary>
    /// The key, not the declaration order, fixes the wire position, so GalaxyName is written at
    /// index 16, between UniverseSeed and CreativeMode, and index 10 is unused.
    /// </summary>
    [Key(16)] public string GalaxyName { get; set; } = string.Empty;
    [Key(11)] public string ShipVisualDNA { get; set; } = string.Empty;
    [Key(12)] public ShipStatsSnapshot ShipStats { get; set; }
    [Key(13)] public int SessionRole { get; set; }
    [Key(14)] public ulong WorldChecksum { get; set; }
    [Key(15)] public ulong UniverseSeed { get; set; }
    [Key(17)] public bool CreativeMode { get; set; }
}
