/*
 * Codes for research bench actions (0 to 3) and for scavenge status (1 to 10), plus a scavenge
 * cycle length of ten seconds.
 */
using MessagePack;
using VelteDor.Shared.World;

namespace VelteDor.Shared.Protocol.Messages
{
    public static class ResearchBenchAction
    {
        public const int Query = 0;
        public const int MountSample = 1;
        public const int SaveToDisk = 2;
        public const int LoadDisk = 3;
    }

    public static class ScavengeStatus
    {
        /// <summary>
        /// Status codes begin at 1, so 0 matches none of them.
        /// </summary>
        public const int Running = 1;
        public const int Stopped = 2;
        public const int Done = 3;
        public const int NothingToRecover = 4;
        public const int OutOfRange = 5;
        public const int WreckGone = 6;
        public const int LootFirst = 7;
        public const int NoModule = 8;
        public const int Locked = 9;
        public const int ShipLost = 10;

        public const float CycleSeconds = 10f;
    }
}
