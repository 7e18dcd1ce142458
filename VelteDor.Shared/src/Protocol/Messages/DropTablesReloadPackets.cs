/*
 * Holds the drop-table reload exchange, in which the response repeats the uint RequestId alongside
 * a success flag, a message and TableCount. It also holds notices for dynamic asteroids that
 * appear with an expiry time and are later removed by id.
 */
namespace VelteDor.Shared.Protocol.Messages;

using MessagePack;

[MessagePackObject]
public class DropTablesReloadRequest
{
    [Key(0)] public uint RequestId { get; set; }
}

/// <summary>Server→client: result of a <see cref="DropTablesReloadRequest"/>.</summary>
[MessagePackObject]
public class DropTablesReloadResponse
{
    [Key(0)] public uint RequestId { get; set; }
    [Key(1)] public bool Success { get; set; }
    [Key(2)] public string Message { get; set; } = string.Empty;
    [Key(3)] public int TableCount { get; set; }
}

[MessagePackObject]
public class DynamicAsteroidSpawned
{
    [Key(0)] public AsteroidData Asteroid { get; set; }
    [Key(1)] public long ExpiresUtcMs { get; set; }
}

[MessagePackObject]
public class DynamicAsteroidRemoved
{
    [Key(0)] public int AsteroidId { get; set; }
}
