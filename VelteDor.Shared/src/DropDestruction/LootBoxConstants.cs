namespace VelteDor.Shared.DropDestruction
{
    /// <summary>
    /// The cargo lootbox, shared by both ends.
    /// </summary>
    public static class LootBoxConstants
    {
        /// <summary>The <c>_original_data/Resources/Prefabs/LootBox.prefab</c> shape.</summary>
        public const string PrefabName = "LootBox";

        /// <summary>The path under <c>Resources</c>.</summary>
        public const string ResourcesPath = "Prefabs/LootBox";
        /// <summary>
        /// Kept separate from ClientOpenDistanceMeters; the prompt opens only within 20 m, while 75
        /// m is the wider distance.
        /// </summary>
        public const float MaxInteractionDistance = 75f;

        /// <summary>Step out of a spawning ship's own hull, in metres.</summary>
        public const float SpawnOffsetDistanceMeters = 20f;

        /// <summary>The client opens the prompt this close.</summary>
        public const float ClientOpenDistanceMeters = 20f;

        /// <summary>A box expires thirty minutes after it appears.</summary>
        public const long ExpirationDurationMs = 30L * 60L * 1000L;

        /// <summary>How long a box stays locked to its owner.</summary>
        public const long OwnershipLockDurationMs = 10L * 60L * 1000L;

        /// <summary>
        /// This id stands in for a storage id.
        /// </summary>
        public const string EjectTargetStorageId = "EJECT";
        public const float EjectFuseRadiusM = 20f;
        public const float EjectClearanceM = 8f;
        /// <summary>
        /// Negative, which sets it apart from any real ship radius.
        /// </summary>
        public const float EjectedBoxShipRadiusM = -1f;
    }
}
