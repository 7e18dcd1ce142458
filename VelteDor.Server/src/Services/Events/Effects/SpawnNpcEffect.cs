/*
 * Spawns an NPC when a game event fires. It picks a template id (the configured one, or else the
 * first usable catalog entry), loads that template through the admin service and checks a
 * per-sector cap on active instances. It then asks the spawn manager to place the NPC near the
 * event anchor. On success it registers the patrol, zeroes the velocity, broadcasts ship visuals
 * when there is ship DNA, and returns the entity id. Each early exit returns a Skipped result with
 * a reason rather than throwing.
 */
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Server.Services.Events.Effects;

/// <summary>
/// Effect: spawn the configured NPC near the event's anchor, up to a cap of
/// concurrently active instances. Placement is delegated to
/// <see cref="SpawnManagerService"/>, and the spawned NPC's patrol is
/// registered with the <see cref="SpawnTriggerService"/> patrol host.
/// </summary>
public sealed class SpawnNpcEffect : IGameEventEffect
{
    private readonly GmSpawnedEntityRegistry _entities;
    private readonly GmDropDestructionAdminService _entityAdmin;
    private readonly SpawnManagerService _spawnManager;
    private readonly SpawnTriggerService _patrolHost;
    private readonly Func<int, int, string, Task> _broadcastShipVisuals;
    private readonly int _maxInstances;
    private readonly float _lifeMinutes;
    private readonly string? _templateId;
    /// <summary>
    /// Holds the catalog fallback id once a lookup finds one. It is filled lazily by
    /// ResolveDefaultNpcTemplateIdAsync and is never set from the constructor.
    /// </summary>
    private string? _defaultTemplateId;

    public SpawnNpcEffect(
        GmSpawnedEntityRegistry entities,
        GmDropDestructionAdminService entityAdmin,
        SpawnManagerService spawnManager,
        SpawnTriggerService patrolHost,
        Func<int, int, string, Task> broadcastShipVisuals,
        int maxInstances,
        float lifeMinutes,
        string? templateId = null)
    {
        // null or blank = use the first NPC template in the server catalog;
        // otherwise this specific template is spawned.
        _templateId = templateId?.Trim() ?? string.Empty;
        _entities = entities;
        _entityAdmin = entityAdmin;
        _spawnManager = spawnManager;
        _patrolHost = patrolHost;
        _broadcastShipVisuals = broadcastShipVisuals;
        _maxInstances = maxInstances;
        _lifeMinutes = lifeMinutes;
    }

    public async Task<GameEventEffectResult> ExecuteAsync(GameEventContext context)
    {
        if (_entityAdmin is null)
        {
            return GameEventEffectResult.Skipped("entity admin unavailable for spawn.");
        }

        if (_spawnManager is null)
        {
            return GameEventEffectResult.Skipped("spawn manager unavailable.");
        }

        // An empty id here means nothing was configured and the catalog had no entry with a
        // non-blank id.
        string templateId = await ResolveDefaultNpcTemplateIdAsync();
        if (string.IsNullOrEmpty(templateId))
        {
            return GameEventEffectResult.Skipped("no NPC entity template found.");
        }

        (EntityTemplateDto? template, string loadError) = await _entityAdmin.TryGetEntityTemplateAsync(templateId);
        if (template is null)
        {
            return GameEventEffectResult.Skipped(string.IsNullOrEmpty(loadError) ? "NPC template missing." : loadError);
        }

        // The count covers active instances of this template in the event's sector only. A cap of
        // 0 or less always skips, because the count can never be below zero.
        if (_entities.CountActiveByTemplate(template.EntityId, context.SectorId,
                0) >= _maxInstances)
        {
            return GameEventEffectResult.Skipped($"max {_maxInstances} NPC(s) already active.");
        }

        TriggeredNpcSpawn? spawned = _spawnManager.SpawnTriggeredNpc(
            template,
            context.Session.PlayerId,
            context.SectorId,
            context.Anchor,
            _lifeMinutes,
            0f);
        if (spawned is null)
        {
            return GameEventEffectResult.Skipped("spawn failed.");
        }

        GmSpawnedEntityRecord entity = spawned.Entity;
        // The patrol is registered only when a patrol host was supplied. Without one, the NPC
        // still spawns and is reported.
        _patrolHost?.RegisterPatrol(entity.EntityId, spawned.Patrol);
        entity.Velocity = default;

        // Visuals are sent only when the spawned record has ship DNA and a broadcast delegate
        // exists; otherwise the spawn still succeeds silently.
        if (!string.IsNullOrEmpty(entity.ShipDna) && _broadcastShipVisuals is not null)
        {
            await _broadcastShipVisuals(context.SectorId, entity.EntityId, entity.ShipDna);
        }

        Console.WriteLine($"[GameEvent] Spawned NPC {entity.EntityId} ({entity.DisplayName}) for player {context.Session.PlayerId} in sector {context.SectorId}");
        return GameEventEffectResult.Spawned(entity.EntityId);
    }

    /// <summary>
    /// Returns the configured template id if one was given; otherwise the
    /// first catalog entry with a non-blank id, cached once found.
    /// </summary>
    private async Task<string> ResolveDefaultNpcTemplateIdAsync()
    {
        // The constructor turns a null or blank setting into an empty string, so only a real
        // configured id returns here.
        if (!string.IsNullOrEmpty(_templateId))
        {
            return _templateId;
        }

        if (!string.IsNullOrEmpty(_defaultTemplateId))
        {
            return _defaultTemplateId;
        }

        if (_entityAdmin is null)
        {
            return string.Empty;
        }

        EntityTemplateDto? first = (await _entityAdmin.GetEntityTemplatesAsync()).Templates?
            .FirstOrDefault(t => t is not null && !string.IsNullOrWhiteSpace(t.EntityId));
        // An empty result is stored but fails the cache check above. The catalog is therefore
        // queried again on the next call until a template appears.
        _defaultTemplateId = first?.EntityId?.Trim() ?? string.Empty;
        return _defaultTemplateId;
    }
}
