/*
 * Ship record for one account and slot, holding its visual and ghost DNA strings, a hangar key and
 * a module-edit timer.
 */
namespace VelteDor.Data.Entities;

public class AccountShip
{
    public int Id { get; set; }
    public Guid AccountId { get; set; }
    public int ShipSlotId { get; set; }

    public string ShipVisualDna { get; set; } = string.Empty;
    public string GhostDna { get; set; } = string.Empty;
    public string HangarKey { get; set; } = string.Empty;

    /// <summary>
    /// Stored as a tick count and zero unless set.
    /// </summary>
    public long ModuleEditReadyAtUtcTicks { get; set; }

    public Account Account { get; set; } = null!;
}
