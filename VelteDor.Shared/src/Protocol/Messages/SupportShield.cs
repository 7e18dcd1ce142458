/*
 * Support kind codes 1 to 4 with their timing constants, and three phase codes 0 to 2.
 */
using MessagePack;
using VelteDor.Shared.World;

namespace VelteDor.Shared.Protocol.Messages
{
    public static class SupportKinds
    {
        public const int PersonalShield = 1;
        public const int ProjectedShield = 2;
        public const int AreaShield = 3;
        public const int RepairTrip = 4;

        public const float KeepAliveSeconds = 2.0f;

        /// <summary>
        /// A 6-second expiry spans three 2-second keep-alive intervals, and the 0.25-second HP
        /// interval gives four steps per second.
        /// </summary>
        public const float ExpirySeconds = 6.0f;

        public const float HpIntervalSeconds = 0.25f;
    }

    public static class SupportPhases
    {
        public const int Outbound = 0;
        public const int Working = 1;
        public const int Returning = 2;
    }
}
