/*
 * Charges an account for repairing its active ship at the vendor named by serviceProviderId and,
 * once paid, deletes that ship's part-wear rows. RepairAsync first loads the player's state, the
 * wear rows for the active slot and all of the account's storages. It then prices the repair in
 * one of two ways: as a city repair, by the structure points missing in ShipStats, with materials
 * owed only by non-owners; or as a station repair, by worn minutes, allowed only where the
 * provider lists Repair. The price becomes a bill of lines, each naming the storages it may be
 * paid from, and TakeAsync debits each line through StackDebit inside one transaction. Refusals
 * come back as a packet with Success false rather than as an exception.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using VelteDor.Data;
using VelteDor.Data.Entities;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.World;

namespace VelteDor.Server.Services;

/// <summary>
/// Ship repair at a vendor. A station offering "Repair" charges for the active ship's part wear
/// (<see cref="PartRepair"/>); a city core ("CT%08d") repairs its owner free and charges others
/// materials from ship cargo plus credits per missing structure point (<see cref="CityRepair"/>).
/// A paid repair clears the ship's wear rows; the caller then refills the vitals.
/// </summary>
public sealed class RepairService
{
    /// <summary>
    /// Credits are inventory stacks of the store's credit definition, so repair payments draw on
    /// the same stacks that store purchases do.
    /// </summary>
    private const int CreditDefinitionId = StorePurchaseService.CreditDefinitionId;

    private readonly IDbContextFactory<GameAuthDbContext>? _dbFactory;

    public RepairService(IDbContextFactory<GameAuthDbContext>? dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<RepairResponsePacket> RepairAsync(Guid accountId, string serviceProviderId)
    {
        // Without a context factory no repair is possible, and the call fails before reading
        // anything.
        if (_dbFactory is null)
            return Fail("Repair service unavailable.");

        await using var db = await _dbFactory.CreateDbContextAsync();

        var state = await db.PlayerStates.FindAsync(accountId);
        // A missing state row or an ActiveShipId of zero or less falls back to slot 1:
        // ActiveShipId 3 repairs slot 3, and ActiveShipId 0 repairs slot 1.
        int slot = state is not null && state.ActiveShipId > 0 ? state.ActiveShipId : 1;
        // Wear is loaded for both branches and removed on every successful repair, including a
        // free one by a city's owner.
        var wear = await db.ShipPartWear.Where(w => w.AccountId == accountId && w.ShipSlotId == slot).ToListAsync();
        var storages = await db.StorageContainers.Where(c => c.OwnerAccountId == accountId).ToListAsync();
        // The active ship's cargo hold may be null; then materials cannot be paid, and credits
        // come only from storage at the vendor.
        var cargo = storages.FirstOrDefault(c => c.ServiceProviderId == "SHIP" && c.ShipSlotId == slot);

        int credits;
        var materials = new List<KeyValuePair<string, int>>();
        if (CityRepair.TryParseCityId(serviceProviderId, out int cityId))
        {
            var city = await db.PlayerCities.FindAsync(cityId);
            if (city is null)
                return Fail("City not found.");
            bool isOwner = city.AccountId == accountId;
            var stats = await db.ShipStats.FindAsync(accountId);
            // Missing points come from the account's ShipStats row, clamped at zero: MaxStructure
            // 500 and CurrentStructure 320 give 180, and no row gives 0.
            float missingPoints = stats is null ? 0f : Math.Max(0f, stats.MaxStructure - stats.CurrentStructure);
            // A city's owner owes no materials, so the list stays empty and only
            // CityRepair.CreditsFor sets the price.
            if (!isOwner)
                materials = CityRepair.MaterialsFor(missingPoints);
            credits = CityRepair.CreditsFor(missingPoints, city.RepairPricePerPoint, isOwner);
        }
        else
        {
            var provider = string.IsNullOrWhiteSpace(serviceProviderId) ? null : await db.ServiceProviders.FindAsync(serviceProviderId);
            if (provider is null)
                return Fail("Service provider not found.");
            if (!HasRepairService(provider))
                return Fail("This station offers no repair service.");
            // The station price depends only on the worn minutes of the active ship's wear rows.
            credits = PartRepair.CreditsFor(wear.Select(w => (float)w.WornMinutes));
        }

        // Materials come from the active ship's cargo; credits from storage at this vendor, then
        // the ship's cargo.
        var payFrom = storages.Where(c => c.ServiceProviderId == serviceProviderId).ToList();
        // Cargo is appended last, so StackDebit drains the vendor's storage before the ship's.
        if (cargo is not null)
            payFrom.Add(cargo);

        var bill = new List<(int DefinitionId, string Name, int Units, List<StorageContainer> From)>();
        foreach (var (name, units) in materials)
        {
            // Materials are resolved to a definition by name; an unknown name refuses the repair
            // before any transaction starts.
            var def = await db.ItemDefinitions.FirstOrDefaultAsync(d => d.Name == name);
            if (def is null)
                return Fail($"Unknown repair material {name}.");
            // Materials are debited only from the active ship's cargo. With no cargo the storage
            // list is empty, so TakeAsync finds no stacks and that line fails.
            bill.Add((def.DefinitionId, name, units, cargo is null ? [] : [cargo]));
        }
        // A zero credit price adds no line; with no materials either, the bill is empty and the
        // repair only clears the wear.
        if (credits > 0)
            bill.Add((CreditDefinitionId, "credits", credits, payFrom));

        await using var transaction = await db.Database.BeginTransactionAsync();
        try
        {
            foreach (var line in bill)
            {
                // An early return here leaves the transaction uncommitted and skips
                // SaveChangesAsync, so debits already made by earlier lines are never written.
                if (!await TakeAsync(db, accountId, line.From, line.DefinitionId, line.Units))
                    return Fail(line.DefinitionId == CreditDefinitionId
                        ? $"Not enough credits. Repair costs {credits} Cr."
                        : $"Not enough {line.Name}. Repair needs {CityRepair.Describe(materials)}.");
            }

            // Wear removal and every debit are written by the same SaveChangesAsync inside the
            // transaction, so the ship is cleared only when the payment commits.
            db.ShipPartWear.RemoveRange(wear);
            await db.SaveChangesAsync();
            await transaction.CommitAsync();
        }
        catch (DbUpdateConcurrencyException)
        {
            // A concurrency conflict rolls back the whole bill together with the wear removal.
            await transaction.RollbackAsync();
            return Fail("Concurrency conflict. Please retry.");
        }

        return new RepairResponsePacket
        {
            Success = true,
            CreditsCharged = credits,
            MaterialsText = CityRepair.Describe(materials)
        };
    }

    /// <summary>
    /// Takes units of a definition from the given storages in order, logging one action per
    /// stack touched; false (nothing changed) when they hold too few.
    /// </summary>
    private static async Task<bool> TakeAsync(GameAuthDbContext db, Guid accountId, List<StorageContainer> from, int definitionId, int units)
    {
        // Only stacks of this definition with positive units in the listed storages count; an
        // empty storage list finds none.
        var ids = from.Select(c => c.StorageId).ToList();
        var stacks = await db.InventoryStacks
            .Where(s => ids.Contains(s.StorageId) && s.DefinitionId == definitionId && s.Units > 0)
            .ToListAsync();
        // Units are summed as long so that many large stacks cannot overflow int; a shortfall
        // returns false before any stack is touched.
        if (stacks.Sum(s => (long)s.Units) < units)
            return false;

        // A missing definition counts as zero volume per unit, so the storages' used volume is
        // left unchanged.
        var def = await db.ItemDefinitions.FindAsync(definitionId);
        // StackDebit debits the storages in list order and logs one REPAIR_PAYMENT action per
        // stack, each with a fresh request id; nothing is saved here.
        StackDebit.Take(db, from, stacks, units, def?.VolumePerUnit ?? 0, (storage, take, volume) => new InventoryAction
        {
            ActionId = Guid.NewGuid(),
            AccountId = accountId,
            StorageId = storage.StorageId,
            DefinitionId = definitionId,
            DeltaUnits = -take,
            DeltaVolume = -volume,
            RequestId = Guid.NewGuid(),
            ActionType = "REPAIR_PAYMENT",
            Source = "Repair",
            CreatedAt = DateTimeOffset.UtcNow
        });

        return true;
    }

    /// <summary>
    /// ServicesJson is a JSON array of strings; empty or malformed JSON means no repair service.
    /// </summary>
    private static bool HasRepairService(ServiceProvider provider)
    {
        if (string.IsNullOrWhiteSpace(provider.ServicesJson))
            return false;
        try
        {
            var services = JsonSerializer.Deserialize<List<string>>(provider.ServicesJson) ?? [];
            // The match ignores case, so "repair" also counts.
            return services.Any(s => string.Equals(s, "Repair", StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return false;
        }
    }

    private static RepairResponsePacket Fail(string error) => new() { Success = false, Error = error };
}
