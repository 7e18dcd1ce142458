/*
 * Keeps the server's live loot boxes in memory, indexed both by box Guid and by the structure
 * entity that shows the box in the world. Register and Remove keep the two indexes in step, and
 * ResolveAccessState decides whether the box's ownership lock still applies to a given viewer. The
 * static helpers turn a box's item stacks to and from JSON.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using VelteDor.Shared.DropDestruction;
using VelteDor.Shared.World;

namespace VelteDor.Server.Services;

/// <summary>
/// Most fields are set once with init; only StructureEntityId, InteractionLocked and IsDestroyed
/// can change after the record is built.
/// </summary>
public sealed class ActiveLootBoxRecord
{
    public Guid LootBoxId { get; init; }
    public int StructureEntityId { get; set; }
    public int SectorId { get; init; }
    public WorldPos Position { get; init; }
    public long SpawnTimestampMs { get; init; }
    public long ExpirationTimestampMs { get; init; }

    public int? CurrentOwnerPlayerId { get; init; }
    public long OwnershipExpirationTimestampMs { get; init; }
    public bool InteractionLocked { get; set; }

    public bool IsDestroyed { get; set; }

    public List<LootItemStack> Contents { get; } = new();

    // Lock for changes to a box's contents or ownership.
    public readonly object LockObject = new();
}

public sealed class ActiveLootBoxRegistry
{
    public const string LootBoxPrefabName = "LootBox";
    /// <summary>
    /// 30 minutes, which is 1,800,000 ms.
    /// </summary>
    public const long ExpirationDurationMs = 30 * 60 * 1000;
    /// <summary>
    /// One minute, which is 60,000 ms.
    /// </summary>
    public const long OwnershipLockDurationMs = 60 * 1000;
    public const float MaxInteractionDistance = 75f;

    private readonly ConcurrentDictionary<Guid, ActiveLootBoxRecord> _byId = new();
    /// <summary>
    /// Holds only the Guid, so lookups by entity id always go on through _byId and return null once
    /// the box is gone from there.
    /// </summary>
    private readonly ConcurrentDictionary<int, Guid> _byStructureEntityId = new();

    public ActiveLootBoxRecord? TryGetByStructureEntityId(int entityId)
    {
        if (!_byStructureEntityId.TryGetValue(entityId, out Guid id))
        {
            return null;
        }

        _byId.TryGetValue(id, out ActiveLootBoxRecord? record);
        return record;
    }

    public ActiveLootBoxRecord? TryGet(Guid lootBoxId)
    {
        _byId.TryGetValue(lootBoxId, out ActiveLootBoxRecord? record);
        return record;
    }

    public void Register(ActiveLootBoxRecord record)
    {
        // Replaces any entry with the same Guid or entity id, so registering again points that
        // entity id at the new box.
        _byId[record.LootBoxId] = record;
        _byStructureEntityId[record.StructureEntityId] = record.LootBoxId;
    }

    public bool Remove(Guid lootBoxId, out ActiveLootBoxRecord? removed)
    {
        removed = null;
        if (!_byId.TryRemove(lootBoxId, out ActiveLootBoxRecord? record))
        {
            return false;
        }

        removed = record;
        // Clears the entity index using the StructureEntityId the record holds at removal time.
        _byStructureEntityId.TryRemove(record.StructureEntityId, out _);
        return true;
    }

    public IEnumerable<ActiveLootBoxRecord> GetAll()
    {
        return _byId.Values;
    }

    public void ClearAll()
    {
        _byId.Clear();
        _byStructureEntityId.Clear();
    }

    /// <summary>
    /// A lock applies only to other players, and only until OwnershipExpirationTimestampMs. No
    /// owner, the viewer being the owner, or an expired lock all give Public.
    /// </summary>
    public LootBoxAccessState ResolveAccessState(ActiveLootBoxRecord box, int viewerPlayerId, long nowMs)
    {
        if (box.CurrentOwnerPlayerId == null || box.CurrentOwnerPlayerId == viewerPlayerId)
            return LootBoxAccessState.Public;

        // With an expiry of 60,000, a nowMs of 59,999 gives Restricted, and a nowMs of 60,000
        // gives Public.
        if (nowMs < box.OwnershipExpirationTimestampMs)
            return LootBoxAccessState.Restricted;

        return LootBoxAccessState.Public;
    }

    public static string SerializeContents(IEnumerable<LootItemStack> stacks)
    {
        return JsonSerializer.Serialize(stacks);
    }

    public static List<LootItemStack> DeserializeContents(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new List<LootItemStack>();
        }

        try
        {
            // The JSON text null deserializes to null and falls back to an empty list; malformed
            // JSON reaches the catch and also gives an empty list.
            return JsonSerializer.Deserialize<List<LootItemStack>>(json) ?? new List<LootItemStack>();
        }
        catch
        {
            return new List<LootItemStack>();
        }
    }
}
