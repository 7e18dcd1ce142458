/*
 * Supplies EF Core design-time tools with a GameAuthDbContext, building its PostgreSQL connection
 * string from environment variables with local defaults; args are ignored.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace VelteDor.Data;

public class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<GameAuthDbContext>
{
    public GameAuthDbContext CreateDbContext(string[] args)
    {
        var host     = Environment.GetEnvironmentVariable("DB_HOST") ?? "localhost";
        var port     = Environment.GetEnvironmentVariable("DB_PORT") ?? "5432";
        var database = Environment.GetEnvironmentVariable("DB_NAME") ?? "bradazo_nova_adventure";
        var user     = Environment.GetEnvironmentVariable("DB_USER") ?? "Garlenix";
        // The password has no default, so the tools stop with this message when it is unset.
        var pass     = Environment.GetEnvironmentVariable("DB_PASS")
                       ?? throw new InvalidOperationException("Set DB_PASS before running EF Core design-time tools.");

        var connStr = $"Host={host};Port={port};Database={database};Username={user};Password={pass}";

        var optionsBuilder = new DbContextOptionsBuilder<GameAuthDbContext>();
        // Binds the context to PostgreSQL through Npgsql; no connection opens here.
        optionsBuilder.UseNpgsql(connStr);

        return new GameAuthDbContext(optionsBuilder.Options);
    }
}
