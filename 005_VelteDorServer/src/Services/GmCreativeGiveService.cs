using Microsoft.EntityFrameworkCore;
using VelteDor.Data;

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
}
