using Microsoft.EntityFrameworkCore;
using VelteDor.Data;

namespace VelteDor.Server
{
    /// <summary>
    /// Creates DbContext instances for the game server and its services.
    /// </summary>
    public partial class GameAuthDbContextFactory : IDbContextFactory<GameAuthDbContext>
    {
        /// <summary>
        /// The same options instance is reused for every context this factory creates.
        /// </summary>
        public GameAuthDbContextFactory(DbContextOptions<GameAuthDbContext> options)
        {
            _options = options;
        }

        public GameAuthDbContext CreateDbContext()
        {
            // Each call returns a new context that the caller owns and must dispose.
            return new GameAuthDbContext(_options);
        }
    }
}
