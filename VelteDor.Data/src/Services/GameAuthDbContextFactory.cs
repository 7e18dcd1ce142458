/*
 * Hands out a fresh GameAuthDbContext per call from one shared options object; callers own and
 * dispose each context.
 */
using Microsoft.EntityFrameworkCore;

namespace VelteDor.Data.Services;

public sealed class GameAuthDbContextFactory : IDbContextFactory<GameAuthDbContext>
{
    private readonly DbContextOptions<GameAuthDbContext> _options;

    public GameAuthDbContextFactory(DbContextOptions<GameAuthDbContext> options)
    {
        _options = options;
    }

    public GameAuthDbContext CreateDbContext()
    {
        return new GameAuthDbContext(_options);
    }

    public Task<GameAuthDbContext> CreateDbContextAsync(CancellationToken cancellationToken = default)
    {
        // No asynchronous work happens here; the returned task is already completed.
        return Task.FromResult(CreateDbContext());
    }
}
