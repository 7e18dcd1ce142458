/*
 * Runs four inventory scenarios against the configured database through a DbInventoryService that
 * shares the test's context factory, printing PASS or FAIL for each rather than throwing. Each
 * test creates its own storage under a fresh random account id, so repeated runs do not collide on
 * account data. Item definition 999 is seeded only by TestReplayProtection and is then reused by
 * the other three tests, so RunAllTests keeps that test first. Results are judged from the
 * returned InventoryResult flags and error text alone.
 */
using Microsoft.EntityFrameworkCore;
using VelteDor.Data;
using VelteDor.Data.Entities;
using VelteDor.Server.Services;

namespace VelteDor.Tests;

/// <summary>
/// Runtime security tests for inventory, run against the configured database.
/// </summary>
public class InventorySecurityTests
{
    private readonly IDbContextFactory<GameAuthDbContext> _dbFactory;
    private readonly IInventoryService _inventoryService;

    public InventorySecurityTests(IDbContextFactory<GameAuthDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
        // The service is built on the same factory as the test's own contexts, so both read and
        // write the same database.
        _inventoryService = new DbInventoryService(dbFactory);
    }

    public async Task RunAllTests()
    {
        Console.WriteLine("=== INVENTORY SECURITY TESTS ===\n");
        
        // Order matters: this test seeds definition 999, which the later tests add and consume.
        await TestReplayProtection();
        await TestConcurrentConsumes();
        await TestUnauthorizedAccess();
        await TestCapacityLimit();
        
        Console.WriteLine("\n=== ALL TESTS COMPLETE ===");
    }

    public async Task TestReplayProtection()
    {
        Console.WriteLine("[TEST 1] Replay Protection (Idempotency)");
        
        var testAccountId = Guid.NewGuid();
        var prepareRequestId = Guid.NewGuid();
        
        var prepareResult = await _inventoryService.CreateStorageAsync(testAccountId, "Test Storage", 40, prepareRequestId, "Test");
        if (!prepareResult.Success) { Console.WriteLine($"  SETUP FAILED: {prepareResult.Error}"); return; }
        
        var storages = await _inventoryService.GetStoragesAsync(testAccountId);
        if (storages.Count == 0) { Console.WriteLine("  SETUP FAILED: No storage created"); return; }
        
        var storageId = storages[0].StorageId;
        
        // This context lives until the method ends and is used only to seed the item definition.
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The definition persists across runs, so it is added only when missing; adding it again
        // would repeat its key.
        if (!await db.ItemDefinitions.AnyAsync(i => i.DefinitionId == 999))
        {
            db.ItemDefinitions.Add(new ItemDefinition { DefinitionId = 999, Name = "Test Item", VolumePerUnit = 1, Category = "Test" });
            await db.SaveChangesAsync();
        }
        
        var addRequestId = Guid.NewGuid();
        var result1 = await _inventoryService.AddItemAsync(testAccountId, storageId, 999, 10, addRequestId, "Test");
        // Reusing addRequestId makes this a replay of the first call; passing needs both calls to
        // succeed, with only the second flagged as already applied.
        var result2 = await _inventoryService.AddItemAsync(testAccountId, storageId, 999, 10, addRequestId, "Test");
        
        var pass = result1.Success && !result1.WasAlreadyApplied && result2.Success && result2.WasAlreadyApplied;
        
        Console.WriteLine($"  First request: Success={result1.Success}, AlreadyApplied={result1.WasAlreadyApplied}");
        Console.WriteLine($"  Second request: Success={result2.Success}, AlreadyApplied={result2.WasAlreadyApplied}");
        Console.WriteLine($"  RESULT: {(pass ? "PASS ✓" : "FAIL ✗")}\n");
    }

    public async Task TestConcurrentConsumes()
    {
        Console.WriteLine("[TEST 2] Race Condition Protection (Concurrent Consumes)");
        
        var testAccountId = Guid.NewGuid();
        await _inventoryService.CreateStorageAsync(testAccountId, "Race Test Storage", 40, Guid.NewGuid(), "Test");
        var storages = await _inventoryService.GetStoragesAsync(testAccountId);
        if (storages.Count == 0) { Console.WriteLine("  SETUP FAILED: No storage"); return; }
        
        var storageId = storages[0].StorageId;
        // Exactly one unit is stocked, so at most one of the two consumes below can be satisfied.
        await _inventoryService.AddItemAsync(testAccountId, storageId, 999, 1, Guid.NewGuid(), "Test");
        
        var results = new System.Collections.Concurrent.ConcurrentBag<InventoryResult>();
        // Distinct request ids keep idempotency from merging the two consumes, so only the stock
        // check can turn one of them away.
        var consumeId1 = Guid.NewGuid();
        var consumeId2 = Guid.NewGuid();
        
        var task1 = Task.Run(async () => {
            var result = await _inventoryService.ConsumeItemAsync(testAccountId, storageId, 999, 1, consumeId1, "Test");
            results.Add(result);
        });
        
        var task2 = Task.Run(async () => {
            var result = await _inventoryService.ConsumeItemAsync(testAccountId, storageId, 999, 1, consumeId2, "Test");
            results.Add(result);
        });
        
        await Task.WhenAll(task1, task2);
        
        var successes = results.Count(r => r.Success && !r.WasAlreadyApplied);
        var failures = results.Count(r => !r.Success);
        
        Console.WriteLine($"  Successes: {successes}, Failures: {failures}");
        // Passing needs exactly one fresh success and one failure among the two results; two
        // successes would mean the single unit was consumed twice.
        Console.WriteLine($"  RESULT: {(successes == 1 && failures == 1 ? "PASS ✓" : "FAIL ✗")}\n");
    }

    public async Task TestUnauthorizedAccess()
    {
        Console.WriteLine("[TEST 3] Authorization (Unauthorized Access)");
        
        var ownerAccountId = Guid.NewGuid();
        var attackerAccountId = Guid.NewGuid();
        
        await _inventoryService.CreateStorageAsync(ownerAccountId, "Owner Storage", 40, Guid.NewGuid(), "Test");
        var storages = await _inventoryService.GetStoragesAsync(ownerAccountId);
        var ownerStorageId = storages[0].StorageId;
        
        await _inventoryService.AddItemAsync(ownerAccountId, ownerStorageId, 999, 100, Guid.NewGuid(), "Test");
        
        // A different account consumes from the owner's storage while 100 units are in stock, so a
        // failure here comes from the ownership check, not from short stock.
        var result = await _inventoryService.ConsumeItemAsync(attackerAccountId, ownerStorageId, 999, 50, Guid.NewGuid(), "Test");
        
        // The error check is a case-sensitive substring match on "not", so rewording the service's
        // message can flip this result.
        var pass = !result.Success && result.Error?.Contains("not") == true;
        
        Console.WriteLine($"  Attacker result: Success={result.Success}, Error='{result.Error}'");
        Console.WriteLine($"  RESULT: {(pass ? "PASS ✓" : "FAIL ✗")}\n");
    }

    public async Task TestCapacityLimit()
    {
        Console.WriteLine("[TEST 4] Capacity Limit Enforcement");
        
        var testAccountId = Guid.NewGuid();
        await _inventoryService.CreateStorageAsync(testAccountId, "Small Storage", 10, Guid.NewGuid(), "Test");
        var storages = await _inventoryService.GetStoragesAsync(testAccountId);
        var storageId = storages[0].StorageId;
        
        // With definition 999 seeded at VolumePerUnit 1, 15 units need a volume of 15, which
        // exceeds the storage's capacity of 10.
        var result = await _inventoryService.AddItemAsync(testAccountId, storageId, 999, 15, Guid.NewGuid(), "Test");
        
        // As in the authorization test, passing depends on the error text containing "space".
        var pass = !result.Success && result.Error?.Contains("space") == true;
        
        Console.WriteLine($"  Result: Success={result.Success}, Error='{result.Error}'");
        Console.WriteLine($"  RESULT: {(pass ? "PASS ✓" : "FAIL ✗")}\n");
    }
}
