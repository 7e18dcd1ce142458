/*
 * Builds the game event list, where each entry pairs a trigger with an effect and a per-player
 * cooldown. The shooting NPC spawn is always included. The city asteroid spawn is added only when
 * a city service is passed, and the pirate-kill achievement only when an achievement reporter is
 * passed. The harvest service is handed through even when it is null. The achievement trigger
 * reads the shared death feed, so it only sees deaths published to that same EntityDeathFeed
 * instance.
 */
using VelteDor.Server.Net;
using VelteDor.Server.Services.Events.Effects;
using VelteDor.Server.Services.Events.Triggers;

namespace VelteDor.Server.Services.Events;

public static class GameEventRegistry
{
    /// <summary>Up to five SpawnNpcEffect-owned NPCs; newest live &lt;5m each until all five are gone (stacks with patrol).</summary>
    private const int ShootingMaxNpcInstances = 5;
    private const float ShootingNpcLifeMinutes = 5f;
    /// <summary>
    /// 180 seconds means a player waits three minutes between fires of the shooting spawn.
    /// </summary>
    private const float ShootingCooldownSeconds = 180f;
    /// <summary>Achievement unlocked by destroying a pirate NPC.</summary>
    private const string PirateKillAchievement = "PIRATE_KILL";

    public static List<GameEventDefinition> Build(
        SessionRegistry sessions,
        GmSpawnedEntityRegistry entities,
        GmDropDestructionAdminService entityAdmin,
        SpawnManagerService spawnManager,
        SpawnTriggerService patrolHost,
        PlayerCityService? cities,
        AsteroidHarvestService? harvest,
        EntityDeathFeed entityDeaths,
        Func<int, int, string, Task> broadcastShipVisuals,
        Func<DynamicAsteroidRecord, Task> broadcastAsteroidSpawn,
        AchievementReporter? achievements = null)
    {
        var list = new List<GameEventDefinition>
        {
            new()
            {
                EventId = "Shooting.SpawnNpc",
                Trigger = new ShootingTrigger(),
                Effect = new SpawnNpcEffect(
                    entities,
                    entityAdmin,
                    spawnManager,
                    patrolHost,
                    broadcastShipVisuals,
                    maxInstances: ShootingMaxNpcInstances,
                    lifeMinutes: ShootingNpcLifeMinutes,
                    null),
                PlayerCooldownSeconds = ShootingCooldownSeconds
            }
        };

        if (cities is not null)
        {
            list.Add(new GameEventDefinition
            {
                EventId = "CityPresence.SpawnAsteroid",
                Trigger = new CityPresenceTrigger(sessions, cities),
                Effect = new SpawnCityAsteroidEffect(spawnManager, harvest, broadcastAsteroidSpawn),
                PlayerCooldownSeconds = 0f
            });
        }

        // Destroying a pirate unlocks an achievement for the killer, when achievements are reported.
        if (achievements is not null)
        {
            list.Add(new GameEventDefinition
            {
                EventId = "EntityDeath.UnlockAchievement",
                Trigger = new EntityDeathTrigger(entityDeaths, sessions, FormationPirateSeeder.PirateTemplateId),
                Effect = new UnlockAchievementEffect(achievements, PirateKillAchievement),
                PlayerCooldownSeconds = 0f
            });
        }

        // Entries come back in a fixed order: shooting, then city presence, then entity death.
        return list;
    }
}
