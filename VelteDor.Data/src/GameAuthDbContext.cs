/*
 * Defines the EF Core model of the game and account database: the sets it exposes, plus keys,
 * unique indexes, relationships and delete rules that conventions alone would not give.
 * OnModelCreating first registers the player id sequence, then configures the entities that need
 * it. Several settings back rules that code elsewhere relies on. These include unique normalized
 * names and emails, at most one Steam link per Steam id, and restrict deletes that require
 * dependent rows to be removed before their account.
 */
using Microsoft.EntityFrameworkCore;
using VelteDor.Data.Entities;

namespace VelteDor.Data;

/// <summary>
/// The game and account database. Table names follow the DbSet names unless an entity carries a
/// [Table] attribute; a fresh database gets its schema from this model (EnsureCreated).
/// </summary>
public partial class GameAuthDbContext : DbContext
{
    /// <summary>
    /// Provider and connection come entirely from the options passed in; the context sets none of
    /// its own.
    /// </summary>
    public GameAuthDbContext(DbContextOptions<GameAuthDbContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// Each set is a property that calls Set&lt;T&gt;(), so nothing is stored per property, and
    /// every read returns the context's set for that type.
    /// </summary>
    public DbSet<Account> Accounts => Set<Account>();
    public DbSet<PlayerState> PlayerStates => Set<PlayerState>();
    public DbSet<AccountManufactureSession> AccountManufactureSessions => Set<AccountManufactureSession>();
    public DbSet<AccountResearchJob> AccountResearchJobs => Set<AccountResearchJob>();
    public DbSet<AccountShip> AccountShips => Set<AccountShip>();
    public DbSet<AccountSteamLink> AccountSteamLinks => Set<AccountSteamLink>();
    public DbSet<AccountUnlockedModule> AccountUnlockedModules => Set<AccountUnlockedModule>();
    public DbSet<AuthSession> AuthSessions => Set<AuthSession>();
    public DbSet<BanRecord> BanRecords => Set<BanRecord>();
    public DbSet<DropTable> DropTables => Set<DropTable>();
    public DbSet<DropTableEntry> DropTableEntries => Set<DropTableEntry>();
    public DbSet<DropTableMeta> DropTableMeta => Set<DropTableMeta>();
    public DbSet<EntityTemplate> EntityTemplates => Set<EntityTemplate>();
    public DbSet<FrameDefinition> FrameDefinitions => Set<FrameDefinition>();
    public DbSet<InventoryAction> InventoryActions => Set<InventoryAction>();
    public DbSet<InventoryStack> InventoryStacks => Set<InventoryStack>();
    public DbSet<ItemDefinition> ItemDefinitions => Set<ItemDefinition>();
    public DbSet<LoginAttempt> LoginAttempts => Set<LoginAttempt>();
    public DbSet<PlayerCity> PlayerCities => Set<PlayerCity>();
    public DbSet<ServiceProvider> ServiceProviders => Set<ServiceProvider>();
    public DbSet<ShipBlueprintRegistry> ShipBlueprintRegistry => Set<ShipBlueprintRegistry>();
    public DbSet<ShipPartWear> ShipPartWear => Set<ShipPartWear>();
    public DbSet<ShipStats> ShipStats => Set<ShipStats>();
    public DbSet<StorageContainer> StorageContainers => Set<StorageContainer>();
    public DbSet<StructureDropBinding> StructureDropBindings => Set<StructureDropBinding>();
    public DbSet<WorldChange> WorldChanges => Set<WorldChange>();
    public DbSet<WorldCellRevision> WorldCellRevisions => Set<WorldCellRevision>();
    public DbSet<WorldSpawnedEntity> WorldSpawnedEntities => Set<WorldSpawnedEntity>();
    public DbSet<WorldStructure> WorldStructures => Set<WorldStructure>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The base call runs first, so every configuration below is applied on top of it.
        base.OnModelCreating(modelBuilder);

        // PlayerIdAllocator reads player ids from this sequence.
        modelBuilder.HasSequence<long>("player_id_seq").StartsAt(PlayerIdConstants.FirstAssignable);

        modelBuilder.Entity<Account>(e =>
        {
            // AuthService matches these index names when a unique insert fails.
            e.HasIndex(a => a.NormalizedUsername).IsUnique();
            // Each unique index turns a duplicate into a failed insert or update, so a second
            // account with the same normalized email, username or player id cannot be written.
            e.HasIndex(a => a.NormalizedEmail).IsUnique();
            e.HasIndex(a => a.PlayerId).IsUnique();
            // The index on RoleExpiresAt is not unique, because many accounts share the same
            // expiry or a null one.
            e.HasIndex(a => a.RoleExpiresAt);
            // This database default matches the property initializer, so rows inserted without a
            // level also start at 1.
            e.Property(a => a.AccountLevel).HasDefaultValue(1);
        });

        modelBuilder.Entity<PlayerState>(e =>
        {
            // The account id is both the key and the foreign key, making a one-to-one link: at
            // most one saved state per account. WithOne() is empty because Account has no
            // navigation back to the state.
            e.HasKey(s => s.AccountId);
            e.HasOne(s => s.Account).WithOne().HasForeignKey<PlayerState>(s => s.AccountId);
        });

        // These key names do not follow EF's Id or TypeId convention, so they are declared
        // explicitly. The composite key allows each module to be unlocked once per account; a
        // duplicate pair fails on insert.
        modelBuilder.Entity<AccountResearchJob>().HasKey(j => j.JobId);
        modelBuilder.Entity<AccountUnlockedModule>().HasKey(m => new { m.AccountId, m.ModuleDefinitionId });
        modelBuilder.Entity<AuthSession>().HasKey(s => s.SessionId);

        // Auth's SteamLinkStore: one row per account; a Steam id links to one account only.
        modelBuilder.Entity<AccountSteamLink>(e =>
        {
            // Keying by account id allows only one row per account.
            e.HasKey(l => l.AccountId);
            // Unique on a nullable column: PostgreSQL lets many rows hold null, so many accounts
            // can have no Steam id, but a second account taking an id already in use fails. This
            // is the unique violation that SteamLinkStore.LinkAsync catches.
            e.HasIndex(l => l.SteamId).IsUnique();
            e.HasOne(l => l.Account).WithOne().HasForeignKey<AccountSteamLink>(l => l.AccountId);
        });

        // Ban records and inventory actions are removed by hand before their account.
        modelBuilder.Entity<BanRecord>(e =>
        {
            // With Restrict, deleting an account that is still the target or the moderator of a
            // ban record fails in the database.
            e.HasOne(b => b.TargetAccount).WithMany().HasForeignKey(b => b.TargetAccountId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(b => b.ModeratorAccount).WithMany().HasForeignKey(b => b.ModeratorAccountId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<InventoryAction>(e =>
        {
            e.HasKey(a => a.ActionId);
            // A request id repeated for the same account fails on insert, so each request is
            // recorded once.
            e.HasIndex(a => new { a.AccountId, a.RequestId }).IsUnique();
            e.HasOne(a => a.Account).WithMany().HasForeignKey(a => a.AccountId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<InventoryStack>(e =>
        {
            e.HasKey(s => s.StackId);
            // The length cap bounds the tag's part of the unique index key below.
            e.Property(s => s.MetaTag).HasMaxLength(128);
            // There is at most one stack per storage, definition and tag. This is the key that
            // InventoryMetaTag's merge rule follows.
            e.HasIndex(s => new { s.StorageId, s.DefinitionId, s.MetaTag }).IsUnique();
            // A definition that stacks still use cannot be deleted.
            e.HasOne(s => s.Definition).WithMany().HasForeignKey(s => s.DefinitionId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<ItemDefinition>(e =>
        {
            // Definition ids are set by the seeders, never generated.
            e.HasKey(d => d.DefinitionId);
            // Without this, EF would treat an int key as database-generated; with it, inserts keep
            // the id the seeder gives.
            e.Property(d => d.DefinitionId).ValueGeneratedNever();
            e.Property(d => d.Subtype).HasMaxLength(32);
            e.HasIndex(d => d.Name);
        });

        modelBuilder.Entity<StorageContainer>(e =>
        {
            e.HasKey(c => c.StorageId);
            // An update whose Version no longer matches the row affects zero rows, and EF raises
            // DbUpdateConcurrencyException instead of overwriting the row.
            e.Property(c => c.Version).IsConcurrencyToken();
            // ServiceProviderId also holds pseudo providers such as "SHIP", so it is no foreign key.
            e.Ignore(c => c.Provider);
        });

        modelBuilder.Entity<ServiceProvider>(e =>
        {
            // The navigation is left out of the model, so no relationship is mapped from providers
            // to containers.
            e.Ignore(p => p.StorageContainers);
            // Deleting the owner account leaves the provider in place with OwnerAccountId set to
            // null.
            e.HasOne(p => p.Owner).WithMany().HasForeignKey(p => p.OwnerAccountId).OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<ShipBlueprintRegistry>(e =>
        {
            e.HasKey(b => b.BlueprintId);
            // Each DNA string can be registered under one blueprint id only.
            e.HasIndex(b => b.DnaString).IsUnique();
        });

        // World ids are stable and set by the server.
        modelBuilder.Entity<WorldSpawnedEntity>().Property(w => w.EntityId).ValueGeneratedNever();
        modelBuilder.Entity<WorldStructure>().Property(w => w.EntityId).ValueGeneratedNever();
    }
}
