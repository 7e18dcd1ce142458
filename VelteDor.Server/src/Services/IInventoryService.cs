/*
 * Declares the async inventory operations, each keyed by account: adding, consuming and moving
 * item units by definition id, editing stack data, creating, renaming and listing storages, and
 * managing cargo storage for each ship slot. Most mutating calls take a requestId and an
 * actionSource label, and the default label differs from method to method. Most of them return an
 * InventoryResult, while the read methods return lists of stack and storage DTOs.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace VelteDor.Server.Services
{
    public interface IInventoryService
    {
        Task<InventoryResult> AddItemAsync(
            Guid accountId,
            Guid storageId,
            int definitionId,
            int units,
            Guid requestId,
            string actionSource = "Client",
            string customDataJson = null,
            string metaTag = null);
        /// <summary>
        /// Consumes by definition id; ConsumeStackByIdAsync targets one specific stack instead.
        /// </summary>
        Task<InventoryResult> ConsumeItemAsync(
            Guid accountId,
            Guid storageId,
            int definitionId,
            int units,
            Guid requestId,
            string actionSource = "Client");

        Task<InventoryResult> TransferAsync(
            Guid accountId,
            Guid sourceStorageId,
            Guid destStorageId,
            int definitionId,
            int units,
            Guid requestId,
            string metaTag = null);

        /// <summary>Cập nhật CustomData (JSON) cho một stack hiện có.</summary>
        Task<InventoryResult> SetStackCustomDataAsync(
            Guid accountId,
            Guid stackId,
            string customDataJson,
            Guid requestId,
            string actionSource = "Client");

        Task<List<InventoryStackDto>> GetInventoryAsync(Guid accountId);

        Task<List<StorageContainerDto>> GetStoragesAsync(Guid accountId);

        /// <summary>
        /// Tạo storage mới (đặt tên tùy chỉnh).
        /// </summary>
        Task<InventoryResult> CreateStorageAsync(
            Guid accountId,
            string displayName,
            int capacity,
            Guid requestId,
            string actionSource = "Client",
            string serviceProviderId = null);

        /// <summary>
        /// Đổi tên storage.
        /// </summary>
        Task<InventoryResult> RenameStorageAsync(
            Guid accountId,
            Guid storageId,
            string newName);

        /// <summary>
        /// Returns the storage id together with an IsNew flag as a tuple.
        /// </summary>
        Task<(Guid StorageId, bool IsNew)> EnsureDefaultStorageAsync(Guid accountId, string actionSource);

        Task<Guid> EnsureShipCargoAsync(Guid accountId, int shipSlotId, string displayName, int capacity);

        /// <summary>
        /// The return is nullable, so callers must handle the case where no id comes back for the
        /// slot.
        /// </summary>
        Task<Guid?> GetShipCargoStorageIdAsync(Guid accountId, int shipSlotId);

        /// <summary>
        /// Unlike the other grant call, this one returns only a bool and defaults actionSource to
        /// ServerSystem.
        /// </summary>
        Task<bool> TryGrantItemToStationStoragesAsync(
            Guid accountId,
            string preferredServiceProviderId,
            int definitionId,
            int units,
            Guid requestId,
            string actionSource = "ServerSystem",
            string customDataJson = null,
            string metaTag = null);

        /// <summary>
        /// Remove and purge are both keyed by ship slot, not by storage id.
        /// </summary>
        Task<InventoryResult> RemoveShipCargoStorageAsync(Guid accountId, int shipSlotId);

        Task<InventoryResult> PurgeShipCargoStorageAsync(Guid accountId, int shipSlotId);

        /// <summary>Consume units from an inventory stack identified by its StackId.</summary>
        Task<InventoryResult> ConsumeStackByIdAsync(
            Guid accountId,
            Guid stackId,
            int units,
            Guid requestId,
            string actionSource = "Client");

        /// <summary>
        /// Returns its own result type and defaults actionSource to SaveBlueprint.
        /// </summary>
        Task<SaveBlueprintInventoryResult> SaveEmptyBlueprintAsync(
            Guid accountId,
            int blueprintRegistryId,
            string shipDna,
            Guid requestId,
            string actionSource = "SaveBlueprint");
    }
}
