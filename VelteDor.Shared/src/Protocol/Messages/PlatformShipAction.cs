/*
 * Integer action codes 0 to 9 for platform ship requests, plus a fixed error message about needing
 * an empty blueprint in the inventory.
 */
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    public static class PlatformShipAction
    {
        public const int Query = 0;
        public const int MountCockpit = 1;
        public const int InsertBlueprint = 2;
        public const int InstallModule = 3;
        public const int StoreInHangar = 4;
        public const int TakeOutOfHangar = 5;
        public const int QueryHangar = 6;
        public const int SaveBlueprint = 7;
        public const int QueryActive = 8;
        public const int TakeOutActive = 9;

        public const string NoEmptyBlueprintError = "Make sure to have an empty blueprint on your inventory";
    }
}
