using VelteDor.Server.Net;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.World;

namespace VelteDor.Server.Services.Events;

/// <summary>
/// Inputs handed from a matched trigger to its effect.
/// </summary>
public sealed class GameEventContext
{
    public required PlayerSession Session { get; init; }

    /// <summary>Position of the triggering condition (player position, patrol host volume, etc.).</summary>
    public required WorldPos Anchor { get; init; }

    public required int SectorId { get; init; }

    /// <summary>Set when <see cref="CityPresenceTrigger"/> matches a city volume.</summary>
    public int? CityId { get; init; }
}

/// <summary>
/// Outcome of running an effect; SpawnedEntityId stays 0 when nothing was spawned.
/// </summary>
public readonly record struct GameEventEffectResult(
    bool Fired,
    string? Note = null,
    int SpawnedEntityId = 0)
{
    /// <summary>
    /// Not fired, with a note giving the reason.
    /// </summary>
    public static GameEventEffectResult Skipped(string note) => new(Fired: false, Note: note);
    public static GameEventEffectResult Spawned(int entityId) => new(Fired: true, SpawnedEntityId: entityId);
    public static GameEventEffectResult Ok() => new(Fired: true);
}

public sealed class GameEventDefinition
{
    /// <summary>Stable id for cooldowns and admin catalog (e.g. <c>Shooting.SpawnNpc</c>).</summary>
    public required string EventId { get; init; }

    public required IGameEventTrigger Trigger { get; init; }
    public required IGameEventEffect Effect { get; init; }

    /// <summary>Per-player cooldown between fires of this event when the trigger matches.</summary>
    public float PlayerCooldownSeconds { get; init; }

    /// <summary>
    /// Catalog entries describe the trigger only, not the effect or cooldown.
    /// </summary>
    public SpawnTriggerCatalogEntryDto ToCatalogEntry() => new()
    {
        TriggerId = Trigger.TriggerId,
        DisplayName = Trigger.DisplayName,
        Description = Trigger.Description
    };
}
