using VelteDor.Shared.Gameplay;

namespace VelteDor.Shared.World
{
    public static class RockElementPlaceholder
    {
        // Each family has its OWN salt. They must not share one, or the ice draw would be the element seed's first number.
        private const long SALT_ELEMENT_PLACEHOLDER = 3416839862395772849L;
        private const long SALT_ICE_ROCK            = 4331999499163799400L;
        private const long SALT_RADIOACTIVE_ROCK    = 6713616082198269750L;

        private const int ICE_ROCK_DEFINITION_ID         = 900;
        private const int RADIOACTIVE_ROCK_DEFINITION_ID = 901;

        public static int MaterialDefinitionId(ulong universeSeed, in RockAddress address)
        {
            var definitions = HarvestConstants.BetaAsteroidMaterialDefinitionIds;
            // An empty definition table yields 0 before any hashing is done.
            if (definitions.Length == 0)
                return 0;

            var formation = address.Formation;
            var galaxy = formation.System.Galaxy;
            // The seed is built in three folds, galaxy cell, then system and formation, then band,
            // cell and rock, so every rock address gets its own stream.
            ulong seed = Hash64.Mix(universeSeed, SALT_ELEMENT_PLACEHOLDER,
                galaxy.Gx, galaxy.Gy, galaxy.Gz);
            seed = Hash64.Mix(seed, formation.System.Index, formation.Index);
            seed = Hash64.Mix(seed, (int)address.Band, address.CellIndex, address.Index);

            // Ice rock: 1 in 8.
            if (new DeterministicRng(Hash64.Mix(seed, SALT_ICE_ROCK)).NextInt(0, 8) == 0)
                return ICE_ROCK_DEFINITION_ID;

            // Radioactive rock: 4 in 21. Independent of the ice draw above.
            if (new DeterministicRng(Hash64.Mix(seed, SALT_RADIOACTIVE_ROCK)).NextInt(0, 21) < 4)
                return RADIOACTIVE_ROCK_DEFINITION_ID;

            // The element pick uses the unsalted seed, so it is drawn apart from the two salted
            // checks above.
            var rng = new DeterministicRng(seed);
            return definitions[rng.NextInt(0, definitions.Length)];
        }
    }
}
