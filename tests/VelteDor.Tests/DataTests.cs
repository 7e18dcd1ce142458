/*
 * Data-layer tests, each against its own database from TestDatabase: the schema saving an account
 * with state and storage, player id allocation, the unique normalized username, role expiry and
 * stats lookup by username. NewAccount builds a minimal account whose normalized fields follow
 * from its inputs, and whose email depends only on the player id.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using VelteDor.Data;
using VelteDor.Data.Entities;
using VelteDor.Data.Services;
using VelteDor.Shared.Protocol;
using Xunit;

namespace VelteDor.Tests;

public class DataTests
{
    /// <summary>
    /// Trims and lowercases the username; the email comes from playerId, so two accounts with
    /// different player ids never collide on email.
    /// </summary>
    private static Account NewAccount(string username, int playerId) => new()
    {
        AccountId = Guid.NewGuid(),
        PlayerId = playerId,
        Username = username,
        NormalizedUsername = username.Trim().ToLowerInvariant(),
        Email = $"{playerId}@example.invalid",
        NormalizedEmail = $"{playerId}@example.invalid",
        CreatedAt = DateTime.UtcNow,
        UpdatedAt = DateTime.UtcNow,
    };

    [Fact]
    public async Task Schema_FromModel_SavesAccountWithStateAndShipStorage()
    {
        using var tdb = TestDatabase.Create();
        await using var db = tdb.CreateContext();
        var account = NewAccount("Nova", 101);
        db.Accounts.Add(account);
        db.PlayerStates.Add(new PlayerState { AccountId = account.AccountId, RotW = 1, LastSavedAt = DateTime.UtcNow });
        db.ItemDefinitions.Add(new ItemDefinition { DefinitionId = 3, Name = "Water" });
        // "SHIP" names no ServiceProviders row: it must still save.
        var ship = new StorageContainer { StorageId = Guid.NewGuid(), OwnerAccountId = account.AccountId, ServiceProviderId = "SHIP", CreatedAt = DateTime.UtcNow };
        db.StorageContainers.Add(ship);
        db.InventoryStacks.Add(new InventoryStack { StackId = Guid.NewGuid(), StorageId = ship.StorageId, DefinitionId = 3, Units = 5 });
        // Saves the ship storage with ServiceProviderId "SHIP", which has no ServiceProviders row,
        // together with the stack that references it.
        await db.SaveChangesAsync();

        // Clearing the tracker makes the reads below come from the database, not from the tracked
        // instances.
        db.ChangeTracker.Clear();
        Assert.NotNull(await db.PlayerStates.FindAsync(account.AccountId));
        Assert.Equal(3, (await db.InventoryStacks.SingleAsync()).DefinitionId);
        // AccountLevel is never set, so 1 here is the value the schema or model supplies by
        // default.
        Assert.Equal(1, (await db.Accounts.SingleAsync()).AccountLevel);
    }

    [Fact]
    public async Task PlayerIdAllocator_HandsOutIncreasingIdsFromTheSequence()
    {
        using var tdb = TestDatabase.Create();
        await using var db = tdb.CreateContext();
        var first = await PlayerIdAllocator.AllocateNextAsync(db);
        var second = await PlayerIdAllocator.AllocateNextAsync(db);

        // The first allocation returns FirstAssignable and each later one adds one, e.g.
        // FirstAssignable + 1 next.
        Assert.Equal(PlayerIdConstants.FirstAssignable, first);
        Assert.Equal(first + 1, second);
    }

    [Fact]
    public async Task Accounts_RefuseSecondAccountWithSameNormalizedUsername()
    {
        using var tdb = TestDatabase.Create();
        await using var db = tdb.CreateContext();
        db.Accounts.Add(NewAccount("Nova", 101));
        await db.SaveChangesAsync();

        // "NOVA" normalizes to "nova", the same as "Nova", so only the normalized-username index
        // can reject it.
        db.Accounts.Add(NewAccount("NOVA", 102));
        var ex = await Assert.ThrowsAsync<DbUpdateException>(() => db.SaveChangesAsync());
        var pg = Assert.IsType<PostgresException>(ex.InnerException);
        // The rejection is tied to this constraint name, not only to some unique violation.
        Assert.Equal("IX_Accounts_NormalizedUsername", pg.ConstraintName);
    }

    [Fact]
    public void AccountRoleHelper_DropsExpiredRoleToLowest()
    {
        var account = NewAccount("Nova", 101);
        account.Role = UserRole.GameMaster;
        account.RoleExpiresAt = DateTime.UtcNow.AddMinutes(-1);

        // Returns true when the role had expired and the account was changed.
        Assert.True(AccountRoleHelper.ApplyExpiryIfNeeded(account));
        Assert.Equal(AccountRoleHelper.LowestRole, account.Role);
        Assert.Null(account.RoleExpiresAt);
    }

    [Fact]
    public async Task MasterStatsService_FindsStatsByUsername()
    {
        using var tdb = TestDatabase.Create();
        var account = NewAccount("Nova", 101);
        await using (var db = tdb.CreateContext())
        {
            db.Accounts.Add(account);
            db.ShipStats.Add(new ShipStats { AccountId = account.AccountId, Mass = 12.5f, StorageCapacity = 40 });
            db.StorageContainers.Add(new StorageContainer { StorageId = Guid.NewGuid(), OwnerAccountId = account.AccountId, UsedVolume = 7, CreatedAt = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }

        // The padded "  Nova " still finds the account, so the lookup trims and ignores case.
        var stats = await new MasterStatsService(tdb.Factory).GetByUsernameAsync("  Nova ");

        Assert.NotNull(stats);
        Assert.Equal(account.AccountId, stats.AccountId);
        Assert.Equal(12.5f, stats.Mass);
        // StorageUsed comes from the container's UsedVolume of 7, not from the ship's
        // StorageCapacity of 40.
        Assert.Equal(7f, stats.StorageUsed);
    }
}
