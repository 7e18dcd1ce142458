using VelteDor.Shared.Combat;

namespace VelteDor.Server.Services.Events.Effects;

/// <summary>
/// Effect: spawn a temporary mineral asteroid around the firing player's
/// city. City-scoping, the max-concurrent cap, placement and expiry live in
/// <see cref="SpawnManagerService"/>, which this effect delegates to, so a
/// given event's configuration can't accidentally bypass them.
/// </summary>
public sealed class SpawnCityAsteroidEffect : IGameEventEffect
{
    private readonly SpawnManagerService _spawnManager;
    private readonly AsteroidHarvestService _harvest;
    private readonly Func<DynamicAsteroidRecord, Task>? _broadcastSpawn;

    public SpawnCityAsteroidEffect(
        SpawnManagerService spawnManager,
        AsteroidHarvestService harvest,
        Func<DynamicAsteroidRecord, Task>? broadcastSpawn)
    {
        _spawnManager = spawnManager;
        _harvest = harvest;
        _broadcastSpawn = broadcastSpawn;
    }

    public async Task<GameEventEffectResult> ExecuteAsync(GameEventContext context)
    {
        // The effect has no CityId to work with unless the trigger supplies one, as
        // CityPresenceTrigger does; client-reported firings have none and are skipped.
        if (_spawnManager is null)
        {
            return GameEventEffectResult.Skipped("spawn manager unavailable.");
        }

        if (context.CityId is not int cityId)
        {
            return GameEventEffectResult.Skipped("event carried no city to spawn around.");
        }

        DynamicAsteroidRecord? spawned = _spawnManager.SpawnCityAsteroid(
            cityId,
            context.SectorId,
            context.Session.SectorSeed,
            context.Anchor);

        // A null result from SpawnCityAsteroid is reported as the city being at its asteroid cap.
        if (spawned is null)
        {
            return GameEventEffectResult.Skipped(
                $"city {cityId} already at {100} asteroid(s).");
        }

        // Register the asteroid with the harvest service so it can be mined.
        _harvest?.UpsertAsteroid(spawned.SectorSeed, spawned.Data);

        if (_broadcastSpawn is not null)
        {
            await _broadcastSpawn(spawned);
        }

        Console.WriteLine($"[GameEvent] Spawned asteroid #{spawned.Data.Id} (type {spawned.Data.TypeId}) around city {cityId} " +
            $"for player {context.Session.PlayerId} — expires {spawned.ExpiresUtc:HH:mm:ss} UTC");

        // The asteroid's own id is mapped into the entity id space before it is returned to the
        // client.
        var entityId = AsteroidEntityIds.ToEntityId(spawned.Data.Id);
        return GameEventEffectResult.Spawned(entityId);
    }
}
