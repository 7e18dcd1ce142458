namespace VelteDor.Shared.Common
{
    /// <summary>How many players a server may host.</summary>
    public static class HostingLimits
    {
        /// <summary>
        /// Both sides read these limits from this one place.
        /// </summary>
        public const int FreePlayerLimit = 10;
        /// <summary>
        /// Kept apart from the player limit so staff are counted on their own.
        /// </summary>
        public const int StaffAllowance = 3;
    }
}
