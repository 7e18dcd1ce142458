/*
 * Serves per-provider store catalogs that are kept as JSON on each service provider row, and lets
 * GM calls add or remove listings in that JSON. Player and GM reads both parse the JSON and drop
 * entries whose item definition is missing or is the credit item. Only the player catalog falls
 * back to a built-in default list when the stored one is empty. Sell requests, single or batched,
 * hand off to core methods while holding one semaphore per account.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using VelteDor.Data;
using VelteDor.Data.Entities;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Server.Services;

public partial class StorePurchaseService
{
    /// <summary>
    /// Item definition 1 is never listed for sale, and GM calls cannot add it.
    /// </summary>
    public const int CreditDefinitionId = 1;
    public const int BetaSellCreditsPerUnit = 1;

    /// <summary>
    /// Case-insensitive reading lets stored JSON with differently cased keys bind to the entry
    /// properties; writing uses the same options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// GetCatalogAsync reads this list only when the provider's parsed catalog is empty; the GM
    /// read does not fall back to it.
    /// </summary>
    private static readonly List<StoreCatalogEntry> DefaultCatalog =
    [
        new() { DefinitionId = 67, PriceCredits = 1, Units = 1 },
        new() { DefinitionId = 68, PriceCredits = 1, Units = 1 },
        new() { DefinitionId = 69, PriceCredits = 1, Units = 1 },
        new() { DefinitionId = 70, PriceCredits = 1, Units = 1 },
        new() { DefinitionId = 71, PriceCredits = 1, Units = 1 },
    ];

    private readonly IDbContextFactory<GameAuthDbContext> _dbFactory;

    public StorePurchaseService(IDbContextFactory<GameAuthDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<StoreCatalogResponse> GetCatalogAsync(string serviceProviderId)
    {
        if (string.IsNullOrWhiteSpace(serviceProviderId))
            return new StoreCatalogResponse { Error = "Invalid service provider." };

        await using var db = await _dbFactory.CreateDbContextAsync();
        var provider = await db.ServiceProviders.FindAsync(serviceProviderId);
        if (provider is null)
            return new StoreCatalogResponse { ServiceProviderId = serviceProviderId, Error = "Service provider not found." };

        var entries = ParseCatalog(provider.StoreCatalogJson);
        // Empty covers null, whitespace, "[]", malformed JSON and a JSON null, because
        // ParseCatalog returns an empty list for all of them.
        if (entries.Count == 0)
            entries = DefaultCatalog;

        var listings = new List<StoreListingDto>();
        foreach (var entry in entries)
        {
            // One FindAsync per entry; an entry whose definition no longer exists is skipped, not
            // reported.
            var def = await db.ItemDefinitions.FindAsync(entry.DefinitionId);
            if (def is null || entry.DefinitionId == CreditDefinitionId)
                continue;

            // Units of zero or below are shown as 1, so a stored Units of 0 becomes 1 in the
            // listing.
            listings.Add(new StoreListingDto
            {
                DefinitionId = entry.DefinitionId,
                PriceCredits = entry.PriceCredits,
                Units = entry.Units > 0 ? entry.Units : 1
            });
        }

        return new StoreCatalogResponse
        {
            ServiceProviderId = serviceProviderId,
            Listings = listings
        };
    }

    /// <summary>
    /// Static, so every instance of the service shares it; SellAsync and SellBatchAsync wait on the
    /// same gate, so single and batch sells for one account never overlap.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, SemaphoreSlim> AccountSellLocks = new();

    /// <summary>Max sell actions per batch request.</summary>
    public const int MaxSellBatchItems = 64;

    public async Task<SellStoreItemResult> SellAsync(
        Guid accountId,
        string serviceProviderId,
        string sourceStorageIdStr,
        string stackInstanceIdStr,
        int units,
        string requestIdStr)
    {
        // If two calls race, GetOrAdd may build a second semaphore, but only one is stored and
        // both callers get that stored one.
        var gate = AccountSellLocks.GetOrAdd(accountId, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            return await SellAsyncCore(accountId, serviceProviderId, sourceStorageIdStr, stackInstanceIdStr, units, requestIdStr);
        }
        finally
        {
            // Released in finally so that an exception from the core method does not leave the
            // account blocked.
            gate.Release();
        }
    }

    public async Task<SellStoreItemsBatchResult> SellBatchAsync(Guid accountId, SellStoreItemsBatchPacket packet)
    {
        var gate = AccountSellLocks.GetOrAdd(accountId, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            return await SellBatchAsyncCore(accountId, packet);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Storage owned by "SHIP" can be sold at any provider; any other storage must match the
    /// provider id exactly, case included.
    /// </summary>
    private static bool IsStorageSellableAtProvider(StorageContainer storage, string serviceProviderId)
    {
        if (storage.ServiceProviderId == "SHIP")
            return true;
        return string.Equals(storage.ServiceProviderId, serviceProviderId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Unlike GetCatalogAsync, an empty stored catalog comes back as an empty list, so a GM sees
    /// what is actually saved.
    /// </summary>
    public async Task<GmStoreCatalogGetResponse> GetCatalogForGmAsync(string serviceProviderId)
    {
        if (string.IsNullOrWhiteSpace(serviceProviderId))
            return new GmStoreCatalogGetResponse { Error = "Invalid service provider." };

        await using var db = await _dbFactory.CreateDbContextAsync();
        var provider = await db.ServiceProviders.FindAsync(serviceProviderId);
        if (provider is null)
            return new GmStoreCatalogGetResponse { ServiceProviderId = serviceProviderId, Error = "Service provider not found." };

        var entries = ParseCatalog(provider.StoreCatalogJson);
        return new GmStoreCatalogGetResponse
        {
            ServiceProviderId = serviceProviderId,
            Listings = await BuildListingDtosAsync(db, entries)
        };
    }

    public async Task<GmStoreCatalogMutateResponse> AddListingForGmAsync(string serviceProviderId, int definitionId, int priceCredits, int units = 1)
    {
        // A price of 0 passes; the credit item and ids of zero or below are rejected before the
        // database is opened.
        if (definitionId <= 0 || definitionId == CreditDefinitionId)
            return FailMutate(serviceProviderId, "Invalid item ID.");
        if (priceCredits < 0)
            return FailMutate(serviceProviderId, "Price cannot be negative.");
        if (units <= 0) units = 1;

        await using var db = await _dbFactory.CreateDbContextAsync();
        var provider = await db.ServiceProviders.FindAsync(serviceProviderId);
        if (provider is null)
            return FailMutate(serviceProviderId, "Service provider not found.");

        var def = await db.ItemDefinitions.FindAsync(definitionId);
        if (def is null)
            return FailMutate(serviceProviderId, $"Item definition {definitionId} not found.");

        var entries = ParseCatalog(provider.StoreCatalogJson);
        // Removing before adding makes this an upsert: an existing entry for the id is replaced
        // and moves to the end, so [67, 68] plus 67 gives [68, 67].
        entries.RemoveAll(e => e.DefinitionId == definitionId);
        entries.Add(new StoreCatalogEntry { DefinitionId = definitionId, PriceCredits = priceCredits, Units = units });
        // If the stored JSON could not be parsed, it has already become an empty list, so the
        // saved catalog then holds only the new entry.
        provider.StoreCatalogJson = SerializeCatalog(entries);
        await db.SaveChangesAsync();

        Console.WriteLine($"[GM Store] Added listing {definitionId} @ {priceCredits} Cr on {serviceProviderId}");
        return new GmStoreCatalogMutateResponse
        {
            Success = true,
            ServiceProviderId = serviceProviderId,
            Listings = await BuildListingDtosAsync(db, entries)
        };
    }

    /// <summary>
    /// The ids are not validated here; when nothing matches, the method returns an error without
    /// saving.
    /// </summary>
    public async Task<GmStoreCatalogMutateResponse> RemoveListingForGmAsync(string serviceProviderId, int definitionId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var provider = await db.ServiceProviders.FindAsync(serviceProviderId);
        if (provider is null)
            return FailMutate(serviceProviderId, "Service provider not found.");

        var entries = ParseCatalog(provider.StoreCatalogJson);
        if (entries.RemoveAll(e => e.DefinitionId == definitionId) == 0)
            return FailMutate(serviceProviderId, "Item not in catalog.");

        provider.StoreCatalogJson = SerializeCatalog(entries);
        await db.SaveChangesAsync();

        Console.WriteLine($"[GM Store] Removed listing {definitionId} from {serviceProviderId}");
        return new GmStoreCatalogMutateResponse
        {
            Success = true,
            ServiceProviderId = serviceProviderId,
            Listings = await BuildListingDtosAsync(db, entries)
        };
    }

    private static GmStoreCatalogMutateResponse FailMutate(string serviceProviderId, string error) => new()
    {
        Success = false,
        ServiceProviderId = serviceProviderId,
        Error = error
    };

    /// <summary>
    /// The same filter as GetCatalogAsync is used, so entries with a missing definition stay in the
    /// saved JSON but do not appear in the returned listings.
    /// </summary>
    private static async Task<List<StoreListingDto>> BuildListingDtosAsync(GameAuthDbContext db, List<StoreCatalogEntry> entries)
    {
        var listings = new List<StoreListingDto>();
        foreach (var entry in entries)
        {
            var def = await db.ItemDefinitions.FindAsync(entry.DefinitionId);
            if (def is null || entry.DefinitionId == CreditDefinitionId)
                continue;

            listings.Add(new StoreListingDto
            {
                DefinitionId = entry.DefinitionId,
                PriceCredits = entry.PriceCredits,
                Units = entry.Units > 0 ? entry.Units : 1
            });
        }

        return listings;
    }

    private static string SerializeCatalog(List<StoreCatalogEntry> entries) =>
        JsonSerializer.Serialize(entries, JsonOptions);

    private static List<StoreCatalogEntry> ParseCatalog(string? json)
    {
        // Returns a new list on each call, which callers then change in place.
        if (string.IsNullOrWhiteSpace(json) || json == "[]")
            return [];
        try
        {
            return JsonSerializer.Deserialize<List<StoreCatalogEntry>>(json, JsonOptions) ?? [];
        }
        catch
        {
            return [];
        }
    }
}
