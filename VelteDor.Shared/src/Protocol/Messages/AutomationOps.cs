/*
 * Integer operation codes 0 to 13 for automation script requests, consecutive with no gaps.
 */
namespace VelteDor.Shared.Protocol.Messages
{
    public static class AutomationOps
    {
        public const int List = 0;
        public const int Open = 1;
        public const int Create = 2;
        public const int Duplicate = 3;
        public const int Delete = 4;
        public const int Rename = 5;
        public const int SetActive = 6;
        public const int Save = 7;
        public const int Append = 8;
        public const int TransferDisk = 9;
        public const int RecordDisk = 10;

        /// <summary>
        /// Const ints are copied into callers at compile time, so changing a code means rebuilding
        /// every project that uses it.
        /// </summary>
        public const int DroidOut = 11;

        public const int DroidPose = 12;

        public const int DroidResume = 13;
    }
}
