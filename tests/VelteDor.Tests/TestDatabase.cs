using Microsoft.EntityFrameworkCore;
using Npgsql;
using VelteDor.Data;
using VelteDor.Data.Entities;
using VelteDor.Data.Services;

namespace VelteDor.Tests;

/// <summary>
/// A uniquely named PostgreSQL database with the schema of <see cref="GameAuthDbContext"/>'s model,
/// dropped on dispose. The server comes from DB_HOST, DB_PORT, DB_USER and DB_PASS; an unreachable
/// server fails the test. Use: <c>using var tdb = TestDatabase.Create();</c>.
/// </summary>
public sealed class TestDatabase : IDisposable
{
    private readonly string _serverConnectionString;

    public string Name { get; }
    public DbContextOptions<GameAuthDbContext> Options { get; }

    /// <summary>
    /// Factory in the form the services take (<c>IDbContextFactory&lt;GameAuthDbContext&gt;</c>).
    /// </summary>
    public GameAuthDbContextFactory Factory { get; }

    private TestDatabase(string serverConnectionString, string name)
    {
        _serverConnectionString = serverConnectionString;
        Name = name;
        var connectionString = new NpgsqlConnectionStringBuilder(serverConnectionString) { Database = name }.ConnectionString;
        Options = new DbContextOptionsBuilder<GameAuthDbContext>().UseNpgsql(connectionString).Options;
        Factory = new GameAuthDbContextFactory(Options);
    }

    /// <summary>
    /// Creates the database and its schema from the model (EnsureCreated).
    /// </summary>
    public static TestDatabase Create()
    {
        var builder = new NpgsqlConnectionStringBuilder
        {
            Host = Environment.GetEnvironmentVariable("DB_HOST") ?? "localhost",
            Port = int.TryParse(Environment.GetEnvironmentVariable("DB_PORT"), out var port) ? port : 5432,
            Username = Require("DB_USER"),
            Password = Require("DB_PASS"),
            Database = "postgres",
        };
        var tdb = new TestDatabase(builder.ConnectionString, "veltedor_test_" + Guid.NewGuid().ToString("N"));
        using var db = tdb.CreateContext();
        db.Database.EnsureCreated();
        return tdb;
    }

    public GameAuthDbContext CreateContext() => Factory.CreateDbContext();

    /// <summary>Adds an account with the given player id and name.</summary>
    public async Task<Guid> AddAccountAsync(int playerId, string name)
    {
        await using var db = CreateContext();
        var account = new Account
        {
            AccountId = Guid.NewGuid(), PlayerId = playerId, Username = name, NormalizedUsername = name.ToUpperInvariant(),
            Email = $"{playerId}@example.invalid", NormalizedEmail = $"{playerId}@example.invalid",
            CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow,
        };
        db.Accounts.Add(account);
        await db.SaveChangesAsync();
        return account.AccountId;
    }

    /// <summary>The units of a definition held in a storage, over all its stacks.</summary>
    public async Task<int> UnitsAsync(Guid storageId, int definitionId)
    {
        await using var db = CreateContext();
        return await db.InventoryStacks.Where(s => s.StorageId == storageId && s.DefinitionId == definitionId).SumAsync(s => s.Units);
    }

    public void Dispose()
    {
        // FORCE ends connections a test left open; the name is generated above, never user input.
        NpgsqlConnection.ClearAllPools();
        using var connection = new NpgsqlConnection(_serverConnectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = $"DROP DATABASE IF EXISTS \"{Name}\" WITH (FORCE)";
        command.ExecuteNonQuery();
    }

    private static string Require(string name) =>
        Environment.GetEnvironmentVariable(name)
        ?? throw new InvalidOperationException($"Set {name} (and DB_HOST, DB_PORT, DB_USER, DB_PASS) to reach the test PostgreSQL server.");
}
