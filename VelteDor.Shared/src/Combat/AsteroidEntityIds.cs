namespace VelteDor.Shared.Combat
{
    /// <summary>
    /// Maps asteroid ids into the entity-id space and back. Asteroids sit in their own positive band
    /// above every other kind (players, GM structures from 1,000,001, NPCs from 2,000,001), and
    /// generated rock ids (1,000,000 and up) fit inside it.
    /// </summary>
    public static class AsteroidEntityIds
    {
        /// <summary>First entity id of the asteroid band; asteroid id 0 maps here.</summary>
        public const int EntityIdBase = 1 << 30;

        public static int ToEntityId(int asteroidId) => EntityIdBase + asteroidId;

        public static bool TryParseEntityId(int entityId, out int asteroidId)
        {
            asteroidId = entityId - EntityIdBase;
            if (entityId >= EntityIdBase) return true;
            asteroidId = 0;
            return false;
        }
    }
}
