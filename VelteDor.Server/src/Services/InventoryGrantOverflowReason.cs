/*
 * Reasons an inventory grant overflowed; Unknown is the zero default.
 */
namespace VelteDor.Server.Services
{
    public enum InventoryGrantOverflowReason
    {
        Unknown = 0,
        NoSpaceInTargetStorage,
        NoSpaceAnywhere,
        NoStorageContainers
    }
}
