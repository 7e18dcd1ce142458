/*
 * Holds constant dotted string ids for the two game events defined here.
 */
namespace VelteDor.Server.Services.Events
{
    public static class GameEventIds
    {
        public const string ShootingSpawnsNpc = "Shooting.SpawnNpc";
        public const string CityPresenceSpawnsAsteroid = "CityPresence.SpawnAsteroid";
    }
}
