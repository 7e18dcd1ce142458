using Microsoft.EntityFrameworkCore;
using VelteDor.Data;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Server.Services;

/// <summary>
/// GM creative-mode item grants.
/// </summary>
public class GmCreativeGiveService
{
    /// <summary>
    /// The factory hands out a fresh context per use rather than sharing one.
    /// </summary>
    private readonly IDbContextFactory<GameAuthDbContext> _dbFactory;

    public GmCreativeGiveService(IDbContextFactory<GameAuthDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Gives units of a definition free of charge into the caller's own target storage, or into
    /// the default storage when the target is empty or not the caller's. Idempotent on the
    /// request id.
    /// </summary>
    public async Task<GmCreativeGiveItemResponse> GiveItemAsync(Guid accountId, int definitionId, int units, string targetStorageId, string requestId)
    {
        if (units <= 0)
            return new GmCreativeGiveItemResponse { Error = "Units must be positive." };

        var inventory = new DbInventoryService(_dbFactory);
        Guid storageId;
        await using (var db = await _dbFactory.CreateDbContextAsync())
        {
            if (await db.ItemDefinitions.FindAsync(definitionId) is null)
                return new GmCreativeGiveItemResponse { Error = $"Item definition {definitionId} not found." };

            storageId = Guid.TryParse(targetStorageId, out var target)
                && await db.StorageContainers.AnyAsync(c => c.StorageId == target && c.OwnerAccountId == accountId)
                ? target
                : (await inventory.EnsureDefaultStorageAsync(accountId, "GmCreativeGive")).StorageId;
        }

        // Clients without a request id get a fresh one, so such a give is not retry-safe.
        var reqId = Guid.TryParse(requestId, out var parsed) ? parsed : Guid.NewGuid();
        var result = await inventory.AddItemAsync(accountId, storageId, definitionId, units, reqId, "GmCreativeGive");
        return new GmCreativeGiveItemResponse
        {
            Success = result.Success,
            Error = result.Error ?? string.Empty,
            StorageId = storageId.ToString()
        };
    }
}
