/*
 * Two spawn trigger ID strings, each equal to its own constant name.
 */
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    public static class SpawnTriggerIds
    {
        public const string CityPresence = "CityPresence";

        public const string EntityDeath = "EntityDeath";
    }
}
