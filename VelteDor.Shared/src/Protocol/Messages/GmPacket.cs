/*
 * Defines the MessagePack message classes for game-master tools, such as drop tables, entity
 * templates, spawning, seeds, mods, logs, update status and server settings. Each class is
 * serialized by integer Key, so the key numbers set the wire layout, not the property names, and
 * both ends must agree on them. Most requests pair with a response carrying Denied and Error
 * beside its data. The drop table and entity template save and delete responses also carry the
 * list type returned by the matching get response. Strings default to empty and collections to new
 * instances, so a freshly built object holds no null there.
 */
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages;

[MessagePackObject]
public class DropTableEntryDto
{
    /// <summary>
    /// EntryId is a long, while the table that holds the entry is identified by a string
    /// DropTableId.
    /// </summary>
    [Key(0)] public long EntryId { get; set; }

    /// <summary>
    /// A free string with default "Loot"; no enum limits it, so any text is sent as is.
    /// </summary>
    [Key(1)] public string ExecutionMode { get; set; } = "Loot";

    [Key(2)] public int ItemId { get; set; }

    /// <summary>
    /// A plain float with no range check here; a value such as 1.5 is sent unclamped.
    /// </summary>
    [Key(3)] public float DropChance { get; set; }

    /// <summary>
    /// Both quantity bounds default to 1, so an entry built without setting them describes exactly
    /// one item; nothing here checks MinQuantity against MaxQuantity.
    /// </summary>
    [Key(4)] public int MinQuantity { get; set; } = 1;

    [Key(5)] public int MaxQuantity { get; set; } = 1;
}

[MessagePackObject]
public class DropTableDto
{
    [Key(0)] public string DropTableId { get; set; } = string.Empty;

    [Key(1)] public string Description { get; set; } = string.Empty;

    /// <summary>
    /// A byte, so the roll count can only be 0 to 255; it defaults to 1.
    /// </summary>
    [Key(2)] public byte RollCount { get; set; } = 1;

    [Key(3)] public List<DropTableEntryDto> Entries { get; set; } = new();
}

[MessagePackObject]
public class EntityTemplateDto
{
    [Key(0)] public string EntityId { get; set; } = string.Empty;

    [Key(1)] public string Name { get; set; } = string.Empty;

    [Key(2)] public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Holds a drop table id as plain text; nothing here checks that it matches any
    /// DropTableDto.DropTableId.
    /// </summary>
    [Key(3)] public string DropTableId { get; set; } = string.Empty;

    /// <summary>
    /// The DNA template and the stat overrides travel as JSON text inside the MessagePack message
    /// and are not parsed by this class.
    /// </summary>
    [Key(4)] public string DnaTemplateJson { get; set; } = string.Empty;

    [Key(5)] public string OverriddenStatsJson { get; set; } = string.Empty;

    /// <summary>
    /// Behavior and CombatStyle are free strings defaulting to "Defensive" and "FullLaser"; no enum
    /// restricts their values.
    /// </summary>
    [Key(6)] public string Behavior { get; set; } = "Defensive";

    [Key(7)] public List<int> AmmoInventory { get; set; } = new();

    [Key(8)] public string CombatStyle { get; set; } = "FullLaser";
}

/// <summary>
/// Has no keyed members, so it serializes as an empty array and the message type alone carries the
/// request.
/// </summary>
[MessagePackObject]
public class GmDropTablesGetRequest
{
}

[MessagePackObject]
public class GmDropTablesGetResponse
{
    [Key(0)] public List<DropTableDto> Tables { get; set; } = new();
    /// <summary>
    /// Error and Denied are separate fields, so a response can carry a refusal, a message, both or
    /// neither.
    /// </summary>
    [Key(1)] public string Error { get; set; } = string.Empty;
    [Key(2)] public bool Denied { get; set; }
}

[MessagePackObject]
public class GmDropTableSaveRequest
{
    /// <summary>
    /// Table starts as a new DropTableDto, so a request sent without setting it carries an empty id
    /// and description, one roll and no entries.
    /// </summary>
    [Key(0)] public DropTableDto Table { get; set; } = new();
}

[MessagePackObject]
public class GmDropTableSaveResponse
{
    [Key(0)] public bool Success { get; set; }
    [Key(1)] public string Error { get; set; } = string.Empty;
    [Key(2)] public bool Denied { get; set; }
    /// <summary>
    /// Tables sits at key 3 here but at key 0 in GmDropTablesGetResponse, so the two classes cannot
    /// read each other's bytes.
    /// </summary>
    [Key(3)] public List<DropTableDto> Tables { get; set; } = new();
}

[MessagePackObject]
public class GmDropTableDeleteRequest
{
    /// <summary>
    /// Names the table to delete by its string id only.
    /// </summary>
    [Key(0)] public string DropTableId { get; set; } = string.Empty;
}

[MessagePackObject]
public class GmDropTableDeleteResponse
{
    [Key(0)] public bool Success { get; set; }
    [Key(1)] public string Error { get; set; } = string.Empty;
    [Key(2)] public bool Denied { get; set; }
    [Key(3)] public List<DropTableDto> Tables { get; set; } = new();
}

[MessagePackObject]
public class GmEntityTemplatesGetRequest
{
}

[MessagePackObject]
public class GmEntityTemplatesGetResponse
{
    [Key(0)] public List<EntityTemplateDto> Templates { get; set; } = new();
    [Key(1)] public string Error { get; set; } = string.Empty;
    [Key(2)] public bool Denied { get; set; }
}

[MessagePackObject]
public class GmEntityTemplateSaveRequest
{
    /// <summary>
    /// Template starts as a new EntityTemplateDto, so an unset request carries behavior
    /// "Defensive", combat style "FullLaser" and an empty ammo list.
    /// </summary>
    [Key(0)] public EntityTemplateDto Template { get; set; } = new();
}

[MessagePackObject]
public class GmEntityTemplateSaveResponse
{
    [Key(0)] public bool Success { get; set; }
    [Key(1)] public string Error { get; set; } = string.Empty;
    [Key(2)] public bool Denied { get; set; }
    [Key(3)] public List<EntityTemplateDto> Templates { get; set; } = new();
}

[MessagePackObject]
public class GmEntityTemplateDeleteRequest
{
    /// <summary>
    /// Names the template to delete by its string EntityId.
    /// </summary>
    [Key(0)] public string EntityId { get; set; } = string.Empty;
}

[MessagePackObject]
public class GmEntityTemplateDeleteResponse
{
    [Key(0)] public bool Success { get; set; }
    [Key(1)] public string Error { get; set; } = string.Empty;
    [Key(2)] public bool Denied { get; set; }
    [Key(3)] public List<EntityTemplateDto> Templates { get; set; } = new();
}

[MessagePackObject]
public class GmEntitySpawnRequest
{
    /// <summary>
    /// Names the template by its string id; the spawned entity comes back as an int EntityId in
    /// GmEntitySpawnResponse.
    /// </summary>
    [Key(0)] public string TemplateId { get; set; } = string.Empty;

    [Key(1)] public World.WorldPos Position { get; set; }

    /// <summary>
    /// Both durations are float minutes and default to 0 when unset.
    /// </summary>
    [Key(2)] public float LifeCycleMinutes { get; set; }

    [Key(3)] public float RespawnDelayMinutes { get; set; }
}

[MessagePackObject]
public class GmEntitySpawnResponse
{
    [Key(0)] public bool Success { get; set; }
    [Key(1)] public int EntityId { get; set; }
    [Key(2)] public string Error { get; set; } = string.Empty;
    [Key(3)] public bool Denied { get; set; }
}

[MessagePackObject]
public class GmSetSeedRequest
{
    /// <summary>
    /// A ulong, so any 64-bit unsigned seed fits, from 0 up to 18,446,744,073,709,551,615.
    /// </summary>
    [Key(0)] public ulong NewUniverseSeed { get; set; }

    [Key(1)] public string GalaxyName { get; set; } = string.Empty;
}

[MessagePackObject]
public class GmSetSeedResult
{
    [Key(0)] public bool Success { get; set; }
    [Key(1)] public string Message { get; set; } = string.Empty;
    /// <summary>
    /// The station position is sent as three long components and three float components under
    /// separate keys, not as one WorldPos.
    /// </summary>
    [Key(2)] public long StationCx { get; set; }
    [Key(3)] public long StationCy { get; set; }
    [Key(4)] public long StationCz { get; set; }
    [Key(5)] public float StationOx { get; set; }
    [Key(6)] public float StationOy { get; set; }
    [Key(7)] public float StationOz { get; set; }
    /// <summary>
    /// Both counts stay 0 if the sender leaves them unset.
    /// </summary>
    [Key(8)] public int PlayersKicked { get; set; }
    [Key(9)] public int SavesDeleted { get; set; }
}

// Server mods
[MessagePackObject]
public class GmServerModsRequest
{
    /// <summary>
    /// One message carries a mod id, an enabled flag and a single setting key and value together.
    /// </summary>
    [Key(0)] public string ModId { get; set; } = string.Empty;

    [Key(1)] public bool Enabled { get; set; }

    [Key(2)] public string SettingKey { get; set; } = string.Empty;

    [Key(3)] public int SettingValue { get; set; }
}

[MessagePackObject]
public class GmServerModSetting
{
    [Key(0)] public string Key { get; set; } = string.Empty;

    [Key(1)] public string Label { get; set; } = string.Empty;

    /// <summary>
    /// Min and Max travel beside Value; nothing in this class keeps Value between them.
    /// </summary>
    [Key(2)] public int Value { get; set; }

    [Key(3)] public int Min { get; set; }

    [Key(4)] public int Max { get; set; }
}

[MessagePackObject]
public class GmServerModInfo
{
    [Key(0)] public string Id { get; set; } = string.Empty;

    [Key(1)] public string Name { get; set; } = string.Empty;

    [Key(2)] public string Description { get; set; } = string.Empty;

    [Key(3)] public bool Enabled { get; set; }

    /// <summary>
    /// Each mod carries its own settings list, empty by default.
    /// </summary>
    [Key(4)] public List<GmServerModSetting> Settings { get; set; } = new();
}

[MessagePackObject]
public class GmServerModsResponse
{
    [Key(0)] public bool Denied { get; set; }

    [Key(1)] public string Error { get; set; } = string.Empty;

    [Key(2)] public List<GmServerModInfo> Mods { get; set; } = new();
}


[MessagePackObject]
public class GmResetWorldRequest
{
}

[MessagePackObject]
public class GmResetWorldResult
{
    [Key(0)] public bool Success { get; set; }
    [Key(1)] public int CellsReset { get; set; }
    [Key(2)] public string Message { get; set; } = string.Empty;
}

// Server Running Log
[MessagePackObject]
public class GmLogListRequest
{
}

[MessagePackObject]
public class GmLogListResponse
{
    [Key(0)] public bool Denied { get; set; }
    [Key(1)] public string Error { get; set; } = string.Empty;
    [Key(2)] public string Directory { get; set; } = string.Empty;
    /// <summary>
    /// Names, Sizes and ModifiedUtcTicks are separate arrays; nothing here forces equal lengths, so
    /// a reader can only pair them by index if the sender filled them in step.
    /// </summary>
    [Key(3)] public string[] Names { get; set; } = Array.Empty<string>();
    [Key(4)] public long[] Sizes { get; set; } = Array.Empty<long>();
    /// <summary>
    /// Modification times travel as long tick counts, not as a date type.
    /// </summary>
    [Key(5)] public long[] ModifiedUtcTicks { get; set; } = Array.Empty<long>();
}

[MessagePackObject]
public class GmLogChunkRequest
{
    /// <summary>
    /// Asks for one chunk of one file, so reading a whole file takes one request per chunk.
    /// </summary>
    [Key(0)] public string FileName { get; set; } = string.Empty;
    [Key(1)] public int ChunkIndex { get; set; }
}

[MessagePackObject]
public class GmLogChunkResponse
{
    // Raw bytes per chunk.
    public const int ChunkRawBytes = 3072;

    /// <summary>
    /// ChunkRawBytes is a const with no Key, so it is never sent; both ends read it from this
    /// shared class.
    /// </summary>
    [Key(0)] public bool Denied { get; set; }
    [Key(1)] public string Error { get; set; } = string.Empty;
    [Key(2)] public string FileName { get; set; } = string.Empty;
    [Key(3)] public int ChunkIndex { get; set; }
    /// <summary>
    /// If chunks are cut at ChunkRawBytes, a 10,000-byte file gives ChunkCount 4: three full chunks
    /// of 3,072 bytes (9,216) and a last one of 784.
    /// </summary>
    [Key(4)] public int ChunkCount { get; set; }
    [Key(5)] public long TotalBytes { get; set; }
    /// <summary>
    /// RawLength is sent separately from Data, so the raw size does not have to be taken from the
    /// byte array length.
    /// </summary>
    [Key(6)] public int RawLength { get; set; }
    [Key(7)] public byte[] Data { get; set; } = Array.Empty<byte>();
}

// Update Available monitor
[MessagePackObject]
public class GmUpdateStatusRequest
{
}

[MessagePackObject]
public class GmUpdateStatusResponse
{
    [Key(0)] public bool Denied { get; set; }
    [Key(1)] public string Error { get; set; } = string.Empty;
    [Key(2)] public string Version { get; set; } = string.Empty;
    [Key(3)] public string Built { get; set; } = string.Empty;
    [Key(4)] public string Channel { get; set; } = string.Empty;
    /// <summary>
    /// Both SQL lists default to empty arrays, so a fresh response never holds null there.
    /// </summary>
    [Key(5)] public string[] PendingSql { get; set; } = Array.Empty<string>();
    [Key(6)] public string[] AppliedSql { get; set; } = Array.Empty<string>();
    [Key(7)] public string LatestVersion { get; set; } = string.Empty;
    /// <summary>
    /// UpdateAvailable and UpdateCheckError are separate, so a check error can be reported
    /// independently of the flag.
    /// </summary>
    [Key(8)] public bool UpdateAvailable { get; set; }
    [Key(9)] public string UpdateCheckError { get; set; } = string.Empty;
}

// Server Settings
[MessagePackObject]
public class GmServerSettingsRequest
{
    [Key(0)] public bool Apply { get; set; }
    [Key(1)] public string Name { get; set; } = string.Empty;
    [Key(2)] public string Tags { get; set; } = string.Empty;
    [Key(3)] public bool Published { get; set; }
    [Key(4)] public bool Register { get; set; }
    [Key(5)] public string PublicUrl { get; set; } = string.Empty;
    [Key(6)] public bool Recheck { get; set; }
    // Gated entry: true = anyone may join.
    [Key(7)] public bool GatesOpen { get; set; } = true;
    // Player cap. -1 = leave unchanged.
    [Key(8)] public int MaxPlayers { get; set; } = -1;
    // Restart time of day and its timezone id. Empty time = leave unchanged.
    [Key(9)] public string RestartTimeLocal { get; set; } = string.Empty;
    [Key(10)] public string RestartTimeZoneId { get; set; } = string.Empty;
    // GameModeType ordinal. -1 = leave unchanged.
    [Key(11)] public int GameMode { get; set; } = -1;
}

[MessagePackObject]
public class GmServerSettingsResponse
{
    [Key(0)] public bool Denied { get; set; }
    [Key(1)] public string Error { get; set; } = string.Empty;
    [Key(2)] public bool Available { get; set; }
    [Key(3)] public string Name { get; set; } = string.Empty;
    [Key(4)] public string Tags { get; set; } = string.Empty;
    [Key(5)] public bool Published { get; set; }
    [Key(6)] public bool Register { get; set; }
    [Key(7)] public string PublicUrl { get; set; } = string.Empty;
    [Key(8)] public string JoinCode { get; set; } = string.Empty;
    [Key(9)] public string Address { get; set; } = string.Empty;
    [Key(10)] public int GatewayPort { get; set; }
    [Key(11)] public bool Registered { get; set; }
    [Key(12)] public string ConnectionDetail { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to true, matching the GatesOpen default in the request.
    /// </summary>
    [Key(13)] public bool GatesOpen { get; set; } = true;
    // How many players are connected, and the player cap.
    [Key(14)] public string Capacity { get; set; } = string.Empty;
    /// <summary>
    /// The response MaxPlayers defaults to 0, unlike the request, which uses -1 as its unchanged
    /// marker.
    /// </summary>
    [Key(15)] public int MaxPlayers { get; set; }
    [Key(16)] public bool CanChooseLimit { get; set; }
    // The clock-based restart, mirrored back: the time and its timezone id.
    [Key(17)] public string RestartTimeLocal { get; set; } = string.Empty;
    [Key(18)] public string RestartTimeZoneId { get; set; } = string.Empty;
    // Current GameModeType ordinal.
    [Key(19)] public int GameMode { get; set; } = -1;
}
