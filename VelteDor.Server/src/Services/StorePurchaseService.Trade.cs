/*
 * Runs store trades for an account at one service provider: buying listed items for credits and
 * selling stacks back for credits. PurchaseAsync checks the request, prices the listing, picks a
 * storage with room and confirms the account holds enough credit stacks. It then debits credits
 * through StackDebit, adds the goods with AddUnits and logs a STORE_PURCHASE action, all in one
 * transaction. Both sell entry points funnel into SellLinesAsync, which debits each line's stack
 * on the tracked context, totals the credits and grants them with AddUnits. In each request only
 * the STORE_PURCHASE or STORE_SELL_PAYMENT action carries the request id; debit actions get fresh
 * ids, so that single action is what the duplicate checks find.
 */
using Microsoft.EntityFrameworkCore;
using VelteDor.Data;
using VelteDor.Data.Entities;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Server.Services;

/// <summary>
/// Buying from a provider's listings and selling stacks back to it. Credits are stacks of
/// <see cref="CreditDefinitionId"/>; each request runs in one transaction and is idempotent on its
/// request id through InventoryActions, as in DbInventoryService.
/// </summary>
public partial class StorePurchaseService
{
    /// <summary>
    /// With noCharge set, the price is zero, no credit stacks are loaded and no payment actions are
    /// written; the goods and the STORE_PURCHASE action are added as usual.
    /// </summary>
    public async Task<PurchaseStoreItemResult> PurchaseAsync(
        Guid accountId,
        string serviceProviderId,
        int definitionId,
        int units,
        Guid requestId,
        bool noCharge = false)
    {
        // The result echoes the request's id, definition and units on both success and failure.
        var result = new PurchaseStoreItemResult { RequestId = requestId, DefinitionId = definitionId, Units = units };
        if (units <= 0)
            return FailPurchase(result, "Units must be positive.");
        if (string.IsNullOrWhiteSpace(serviceProviderId))
            return FailPurchase(result, "Invalid service provider.");
        // Legacy clients send an empty id: the purchase still runs, without retry protection.
        var actionId = requestId == Guid.Empty ? Guid.NewGuid() : requestId;

        await using var db = await _dbFactory.CreateDbContextAsync();
        // A repeated request id was charged and delivered the first time.
        if (await db.InventoryActions.AnyAsync(a => a.AccountId == accountId && a.RequestId == actionId))
        {
            // The duplicate check runs before the provider and listing are read, so a repeat
            // succeeds even if the listing has since changed; it reports CreditsSpent as zero and
            // adds nothing.
            result.Success = true;
            return result;
        }

        var provider = await db.ServiceProviders.FindAsync(serviceProviderId);
        if (provider is null)
            return FailPurchase(result, "Service provider not found.");

        // An empty parsed catalog falls back to DefaultCatalog, so the provider sells the
        // defaults.
        var entries = ParseCatalog(provider.StoreCatalogJson);
        if (entries.Count == 0)
            entries = DefaultCatalog;
        var listing = entries.FirstOrDefault(e => e.DefinitionId == definitionId);
        var def = await db.ItemDefinitions.FindAsync(definitionId);
        // Credits are refused even if a catalog lists them, and a listing whose definition is
        // missing counts as not sold.
        if (listing is null || def is null || definitionId == CreditDefinitionId)
            return FailPurchase(result, "Item is not sold here.");

        // The price is per listing batch, rounded up: 5 units from a listing of 2 pay 3 batches.
        int batchUnits = listing.Units > 0 ? listing.Units : 1;
        // The long product keeps large prices from overflowing int. A listing of 10 units at 40
        // credits costs 40 for 10 units and 80 for 11, and a listing with Units of zero or less is
        // priced per unit.
        long price = noCharge ? 0 : (long)listing.PriceCredits * ((units + batchUnits - 1) / batchUnits);

        // Default storages come first, then the oldest, and this order decides the target when
        // several storages have room.
        var storages = await db.StorageContainers
            .Where(s => s.OwnerAccountId == accountId)
            .OrderByDescending(s => s.IsDefault)
            .ThenBy(s => s.CreatedAt)
            .ToListAsync();

        // Goods go to the account's storage at this provider; without one, to any of its storages.
        int volume = (int)Math.Ceiling(units * def.VolumePerUnit);
        var candidates = storages.Where(s => s.ServiceProviderId == serviceProviderId).ToList();
        if (candidates.Count == 0)
            candidates = storages;
        // Volume was rounded up before this check, so 3 units of 0.4 m³ need 2 m³; a storage at 95
        // of 100 can take 5 but not 6.
        var target = candidates.FirstOrDefault(s => s.UsedVolume + volume <= s.Capacity);
        if (target is null)
            return FailPurchase(result, $"Not enough storage space. Need {volume}m³.");

        // Credits are paid from storages usable at this provider: its own, then ship cargo.
        var payFrom = storages.Where(s => IsStorageSellableAtProvider(s, serviceProviderId))
            .OrderBy(s => s.ServiceProviderId == "SHIP")
            .ToList();
        // Sorting on a bool puts false first, so the provider's own storages pay before ship
        // cargo, and StackDebit drains them in that order.
        var payIds = payFrom.Select(s => s.StorageId).ToList();
        // With a zero price no stacks are queried and held is 0, which passes the credit check.
        var creditStacks = price > 0
            ? await db.InventoryStacks.Where(s => payIds.Contains(s.StorageId) && s.DefinitionId == CreditDefinitionId).ToListAsync()
            : [];
        long held = creditStacks.Sum(s => (long)s.Units);
        if (held < price)
            return FailPurchase(result, $"Not enough credits. Need {price}, have {held}.");

        // A missing credit definition counts as zero volume, so paying frees no storage space.
        var creditDef = price > 0 ? await db.ItemDefinitions.FindAsync(CreditDefinitionId) : null;

        // Nothing has been changed before this point, so every refusal above returns without
        // writing.
        await using var transaction = await db.Database.BeginTransactionAsync();
        try
        {
            // Each payment debit logs a STORE_PAYMENT action with a fresh request id.
            StackDebit.Take(db, payFrom, creditStacks, price, creditDef?.VolumePerUnit ?? 0, (storage, take, paidVolume) =>
                NewAction(accountId, storage.StorageId, CreditDefinitionId, -take, -paidVolume,
                    Guid.NewGuid(), "STORE_PAYMENT", serviceProviderId));

            // Goods merge into the target's untagged stack of this definition, or AddUnits creates
            // one.
            AddUnits(db, target, await db.InventoryStacks.FirstOrDefaultAsync(s =>
                s.StorageId == target.StorageId && s.DefinitionId == definitionId && s.MetaTag == string.Empty), definitionId, units, volume);
            // Only this action carries actionId, which is what lets the duplicate check at the top
            // find it on a retry.
            db.InventoryActions.Add(NewAction(accountId, target.StorageId, definitionId, units, volume,
                actionId, "STORE_PURCHASE", serviceProviderId));

            await db.SaveChangesAsync();
            await transaction.CommitAsync();
        }
        catch (DbUpdateException ex) when (ex.InnerException?.Message.Contains("IX_InventoryActions_AccountId_RequestId") == true)
        {
            await transaction.RollbackAsync();
            result.Success = true;
            return result;
        }
        catch (DbUpdateConcurrencyException)
        {
            // A concurrency conflict rolls back the payment, the goods and the log together.
            await transaction.RollbackAsync();
            return FailPurchase(result, "Concurrency conflict. Please retry.");
        }

        result.Success = true;
        // CreditsSpent is zero for a noCharge purchase.
        result.CreditsSpent = (int)price;
        return result;
    }

    /// <summary>
    /// A single sale is a one-line batch with no expected total, so the price check is skipped. A
    /// repeated request id also reports success, with zero credits.
    /// </summary>
    private async Task<SellStoreItemResult> SellAsyncCore(
        Guid accountId,
        string serviceProviderId,
        string sourceStorageIdStr,
        string stackInstanceIdStr,
        int units,
        string requestIdStr)
    {
        var line = new SellStoreItemLineDto { SourceStorageId = sourceStorageIdStr, StackInstanceId = stackInstanceIdStr, Units = units };
        var sale = await SellLinesAsync(accountId, serviceProviderId, [line], requestIdStr, expectedCredits: null);
        return new SellStoreItemResult
        {
            Success = sale.Error is null,
            Error = sale.Error,
            RequestId = requestIdStr,
            DefinitionId = sale.DefinitionId,
            Units = units,
            CreditsGranted = sale.Credits
        };
    }

    /// <summary>
    /// A null or empty item list, or one longer than MaxSellBatchItems, is refused before the
    /// database is opened.
    /// </summary>
    private async Task<SellStoreItemsBatchResult> SellBatchAsyncCore(Guid accountId, SellStoreItemsBatchPacket packet)
    {
        var result = new SellStoreItemsBatchResult { RequestId = packet.RequestId };
        if (packet.Items is null || packet.Items.Count == 0)
        {
            result.Error = "Nothing to sell.";
            return result;
        }
        if (packet.Items.Count > MaxSellBatchItems)
        {
            result.Error = $"At most {MaxSellBatchItems} items per sale.";
            return result;
        }

        // The client's ExpectedCredits is passed on, so a batch whose total differs is refused as
        // a whole.
        var sale = await SellLinesAsync(accountId, packet.ServiceProviderId, packet.Items, packet.RequestId, packet.ExpectedCredits);
        result.Success = sale.Error is null;
        result.Error = sale.Error;
        result.CreditsGranted = sale.Credits;
        result.StacksSold = sale.StacksSold;
        return result;
    }

    /// <summary>
    /// Takes each line's units out of its stack and pays the total in one credit grant into the
    /// first line's storage. Any bad line, or a total other than <paramref name="expectedCredits"/>,
    /// refuses the whole sale.
    /// </summary>
    private async Task<(string? Error, int Credits, int StacksSold, int DefinitionId)> SellLinesAsync(
        Guid accountId,
        string serviceProviderId,
        IReadOnlyList<SellStoreItemLineDto> lines,
        string requestIdStr,
        int? expectedCredits)
    {
        if (string.IsNullOrWhiteSpace(serviceProviderId))
            return ("Invalid service provider.", 0, 0, 0);
        // Legacy clients send an empty id: the sale still runs, without retry protection.
        var requestId = Guid.TryParse(requestIdStr, out var parsed) ? parsed : Guid.NewGuid();

        await using var db = await _dbFactory.CreateDbContextAsync();
        // A repeat returns no error with zero credits and changes nothing.
        if (await db.InventoryActions.AnyAsync(a => a.AccountId == accountId && a.RequestId == requestId))
            return (null, 0, 0, 0);

        if (await db.ServiceProviders.FindAsync(serviceProviderId) is null)
            return ("Service provider not found.", 0, 0, 0);

        long credits = 0;
        int stacksSold = 0;
        int definitionId = 0;
        // The first line's storage receives the whole payment, whatever storages the later lines
        // came from.
        StorageContainer? payInto = null;
        foreach (var line in lines)
        {
            // A malformed id on any line refuses the whole sale; earlier lines' changes are only
            // tracked, and the context is disposed without saving.
            if (!Guid.TryParse(line.SourceStorageId, out var storageId) || !Guid.TryParse(line.StackInstanceId, out var stackId))
                return ("Invalid storage or stack id.", 0, 0, 0);

            var stack = await db.InventoryStacks.Include(s => s.Storage).Include(s => s.Definition)
                .FirstOrDefaultAsync(s => s.StackId == stackId && s.StorageId == storageId);
            // The stack must sit in the given storage, and that storage must belong to the
            // account.
            if (stack is null || stack.Storage.OwnerAccountId != accountId)
                return ("Stack not found or not owned.", 0, 0, 0);
            if (!IsStorageSellableAtProvider(stack.Storage, serviceProviderId))
                return ("That storage is not at this provider.", 0, 0, 0);
            if (stack.DefinitionId == CreditDefinitionId)
                return ("Credits cannot be sold.", 0, 0, 0);
            // Lines on the same stack see the units the earlier lines already took.
            if (line.Units <= 0 || line.Units > stack.Units)
                return ($"Not enough items. Have {stack.Units}, need {line.Units}.", 0, 0, 0);

            // These edits are made on tracked entities outside the transaction and are written
            // only by the SaveChangesAsync below, so any refusal later in the loop drops them.
            stack.Units -= line.Units;
            if (stack.Units <= 0)
                db.InventoryStacks.Remove(stack);
            // Freed volume is rounded up per line, and used volume never drops below zero.
            int volume = (int)Math.Ceiling(line.Units * stack.Definition.VolumePerUnit);
            stack.Storage.UsedVolume = Math.Max(0, stack.Storage.UsedVolume - volume);
            stack.Storage.Version += 1;
            db.InventoryActions.Add(NewAction(accountId, storageId, stack.DefinitionId, -line.Units, -volume,
                Guid.NewGuid(), "STORE_SELL", serviceProviderId));

            // Each unit sells for BetaSellCreditsPerUnit whatever the item, so lines of 4 and 6
            // units pay 10 times that rate.
            credits += (long)line.Units * BetaSellCreditsPerUnit;
            stacksSold++;
            definitionId = stack.DefinitionId;
            // Both callers pass at least one line, so payInto is set whenever the loop completes;
            // the null-forgiving uses below rely on this.
            payInto ??= stack.Storage;
        }

        // A stale client total refuses the sale before anything is written.
        if (expectedCredits.HasValue && expectedCredits.Value != credits)
            return ($"Price changed: the sale is worth {credits} credits, not {expectedCredits.Value}.", 0, 0, 0);

        await using var transaction = await db.Database.BeginTransactionAsync();
        try
        {
            var creditDef = await db.ItemDefinitions.FindAsync(CreditDefinitionId);
            // The granted credits take storage volume at the credit definition's rate, rounded up;
            // a missing definition counts as zero.
            int creditVolume = (int)Math.Ceiling(credits * (creditDef?.VolumePerUnit ?? 0));
            AddUnits(db, payInto!, await db.InventoryStacks.FirstOrDefaultAsync(s =>
                s.StorageId == payInto!.StorageId && s.DefinitionId == CreditDefinitionId && s.MetaTag == string.Empty),
                CreditDefinitionId, (int)credits, creditVolume);
            // Only the payment action carries the request id, so a retry finds it and stops at the
            // duplicate check.
            db.InventoryActions.Add(NewAction(accountId, payInto!.StorageId, CreditDefinitionId, (int)credits, creditVolume,
                requestId, "STORE_SELL_PAYMENT", serviceProviderId));

            await db.SaveChangesAsync();
            await transaction.CommitAsync();
        }
        catch (DbUpdateException ex) when (ex.InnerException?.Message.Contains("IX_InventoryActions_AccountId_RequestId") == true)
        {
            // A clash on the request-id index means a concurrent call recorded this request first;
            // the sale is rolled back and reported as a success worth zero.
            await transaction.RollbackAsync();
            return (null, 0, 0, 0);
        }
        catch (DbUpdateConcurrencyException)
        {
            await transaction.RollbackAsync();
            return ("Concurrency conflict. Please retry.", 0, 0, 0);
        }

        // StacksSold counts lines, so two lines on one stack count twice, and DefinitionId is the
        // last line's.
        return (null, (int)credits, stacksSold, definitionId);
    }

    /// <summary>
    /// Sets the failure on the given result and returns that same object.
    /// </summary>
    private static PurchaseStoreItemResult FailPurchase(PurchaseStoreItemResult result, string error)
    {
        result.Success = false;
        result.Error = error;
        return result;
    }

    /// <summary>Adds units to the untagged stack (or a new one) and the volume to its storage.</summary>
    private static void AddUnits(GameAuthDbContext db, StorageContainer storage, InventoryStack? stack, int definitionId, int units, int volume)
    {
        // Capacity is not checked here; PurchaseAsync chooses a target with room beforehand.
        if (stack is null)
            db.InventoryStacks.Add(new InventoryStack
            {
                StackId = Guid.NewGuid(),
                StorageId = storage.StorageId,
                DefinitionId = definitionId,
                Units = units,
                MetaTag = string.Empty
            });
        else
            stack.Units += units;
        storage.UsedVolume += volume;
        // Version is raised on every change to a storage, as StackDebit does for debits.
        storage.Version += 1;
    }

    /// <summary>
    /// Every store action is tagged with Source "Store" and records the provider id as JSON
    /// metadata.
    /// </summary>
    private static InventoryAction NewAction(Guid accountId, Guid storageId, int definitionId, int deltaUnits, int deltaVolume,
        Guid requestId, string actionType, string serviceProviderId) => new()
    {
        ActionId = Guid.NewGuid(),
        AccountId = accountId,
        StorageId = storageId,
        DefinitionId = definitionId,
        DeltaUnits = deltaUnits,
        DeltaVolume = deltaVolume,
        RequestId = requestId,
        ActionType = actionType,
        Source = "Store",
        Metadata = System.Text.Json.JsonSerializer.Serialize(new { ServiceProviderId = serviceProviderId }),
        CreatedAt = DateTimeOffset.UtcNow
    };
}
