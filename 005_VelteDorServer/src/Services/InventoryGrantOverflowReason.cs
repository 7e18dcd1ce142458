namespace VelteDor.Server.Services
{
    /// <summary>
    /// Why an item grant could not be placed in storage.
    /// </summary>
    public enum InventoryGrantOverflowReason
    {
        NoSpaceInTargetStorage,
        NoSpaceAnywhere,
        NoStorageContainers
    }
}
