namespace VelteDor.Data.Entities;

/// <summary>
/// One row per (account, module-definition) pair the player has
/// permanently unlocked.
/// </summary>
public class AccountUnlockedModule
{
    /// <summary>
    /// With ModuleDefinitionId forms the natural identity of an unlock row.
    /// </summary>
    public Guid AccountId { get; set; }

    public int ModuleDefinitionId { get; set; }

    /// <summary>
    /// Time the unlock was recorded.
    /// </summary>
    public DateTimeOffset UnlockedAtUtc { get; set; }

    public Account Account { get; set; } = null!;
}
