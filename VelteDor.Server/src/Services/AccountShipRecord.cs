namespace VelteDor.Server.Services;

/// <summary>One ship of an account's roster, as PlayerStateRepository reads and writes it (the AccountShip row).</summary>
public sealed class AccountShipRecord
{
    public int ShipSlotId { get; set; }
    public string ShipVisualDna { get; set; } = string.Empty;
    /// <summary>UTC ticks until which a module edit keeps the ship in the fitting bay; 0 when free.</summary>
    public long ModuleEditReadyAtUtcTicks { get; set; }
}
