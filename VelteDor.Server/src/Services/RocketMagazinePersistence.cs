using System.Text.Json;
using System.Text.Json.Serialization;
using VelteDor.Server.Net;

namespace VelteDor.Server.Services;

/// <summary>
/// Saves and restores a session's launcher magazines (PlayerState.RocketMagazinesJson): rounds,
/// loaded ammunition and reload timer per launcher key. Server ticks restart with the process, so
/// a running reload is stored as the milliseconds it still needs.
/// </summary>
public static class RocketMagazinePersistence
{
    private static readonly JsonSerializerOptions JsonOptions = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    /// <summary>One launcher key; a null field was absent from the session's dictionary.</summary>
    private sealed class MagazineRecord
    {
        public int? Rounds { get; set; }
        public int? AmmoDefinitionId { get; set; }
        public int? ReloadRemainingMs { get; set; }
    }

    public static string Serialize(PlayerSession session, int serverTick, int tickRateHz)
    {
        var keys = new HashSet<string>(session.RocketsLoadedByModule.Keys, StringComparer.Ordinal);
        keys.UnionWith(session.LoadedAmmoByModule.Keys);
        keys.UnionWith(session.ReloadReadyTickByModule.Keys);

        var records = new Dictionary<string, MagazineRecord>(StringComparer.Ordinal);
        foreach (string key in keys)
        {
            var record = new MagazineRecord();
            if (session.RocketsLoadedByModule.TryGetValue(key, out int rounds))
                record.Rounds = rounds;
            if (session.LoadedAmmoByModule.TryGetValue(key, out int ammo))
                record.AmmoDefinitionId = ammo;
            // A finished reload is stored as 0 ms left.
            if (session.ReloadReadyTickByModule.TryGetValue(key, out int readyTick))
                record.ReloadRemainingMs = tickRateHz > 0 ? (int)(Math.Max(0, readyTick - serverTick) * 1000L / tickRateHz) : 0;
            records[key] = record;
        }

        return JsonSerializer.Serialize(records, JsonOptions);
    }

    /// <summary>
    /// Replaces the session's magazines with the stored ones; null, empty or unreadable JSON leaves
    /// them empty.
    /// </summary>
    public static void Apply(PlayerSession session, string? json, int serverTick, int tickRateHz)
    {
        session.RocketsLoadedByModule.Clear();
        session.LoadedAmmoByModule.Clear();
        session.ReloadReadyTickByModule.Clear();
        if (string.IsNullOrWhiteSpace(json))
            return;

        Dictionary<string, MagazineRecord>? records;
        try
        {
            records = JsonSerializer.Deserialize<Dictionary<string, MagazineRecord>>(json, JsonOptions);
        }
        catch (JsonException ex)
        {
            Console.WriteLine($"[RocketMagazine] Stored magazines unreadable for {session.AccountId}: {ex.Message}");
            return;
        }

        if (records is null)
            return;
        foreach (var (key, record) in records)
        {
            if (record.Rounds is int rounds)
                session.RocketsLoadedByModule[key] = rounds;
            if (record.AmmoDefinitionId is int ammo)
                session.LoadedAmmoByModule[key] = ammo;
            if (record.ReloadRemainingMs is int ms)
                session.ReloadReadyTickByModule[key] = serverTick + (int)Math.Ceiling(ms * (double)tickRateHz / 1000.0);
        }
    }
}
