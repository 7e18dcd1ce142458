using MessagePack;
using System.Collections.Generic;
using VelteDor.Shared.World;

namespace VelteDor.Shared.Protocol.Messages
{
    [MessagePackObject]
    public class AccountShipSummary
    {
        /// <summary>
        /// Keys are positional indexes on the wire; existing numbers must never be reused or
        /// reordered.
        /// </summary>
        [Key(0)]
        public int ShipSlotId { get; set; }

        [Key(1)]
        public string DisplayName { get; set; } = string.Empty;

        [Key(2)]
        public bool IsActive { get; set; }

        /// <summary>
        /// UTC time, in ticks, at which the ship's module editor unlocks. Zero
        /// means no cooldown is active — the editor can be opened immediately.
        /// Informational only; the server enforces the cooldown authoritatively.
        /// </summary>
        [Key(3)]
        public long ModuleEditReadyAtUtcTicks { get; set; }
    }

    [MessagePackObject]
    public class AccountShipListRequestPacket
    {
        [Key(0)]
        public string RequestId { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class AccountShipListResponsePacket
    {
        [Key(0)]
        public string RequestId { get; set; } = string.Empty;

        [Key(1)]
        public bool Success { get; set; }

        [Key(2)]
        public string ErrorMessage { get; set; } = string.Empty;

        [Key(3)]
        public List<AccountShipSummary> Ships { get; set; } = new List<AccountShipSummary>();

        /// <summary>
        /// Lets the client pick out the active ship without scanning for IsActive.
        /// </summary>
        [Key(4)]
        public int ActiveShipSlotId { get; set; }
    }

    [MessagePackObject]
    public class CreateAccountShipRequestPacket
    {
        [Key(0)]
        public string RequestId { get; set; } = string.Empty;

        [Key(1)]
        public string ShipName { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class CreateAccountShipResponsePacket
    {
        [Key(0)]
        public string RequestId { get; set; } = string.Empty;

        [Key(1)]
        public bool Success { get; set; }

        [Key(2)]
        public string ErrorMessage { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to an empty summary so a failed response still carries a non-null object.
        /// </summary>
        [Key(3)]
        public AccountShipSummary CreatedShip { get; set; } = new AccountShipSummary();
    }

    [MessagePackObject]
    public class SwitchActiveShipRequestPacket
    {
        [Key(0)]
        public string RequestId { get; set; } = string.Empty;

        /// <summary>
        /// Identifies the target ship to make active; the slot ids match
        /// AccountShipSummary.ShipSlotId.
        /// </summary>
        [Key(1)]
        public int ShipSlotId { get; set; }

        // Optional visual DNA of the ship the player is currently flying so the
        // server can broadcast a departure event before swapping the active row.
        // Leave empty if the client doesn't know it.
        [Key(2)]
        public string DepartingShipVisualDna { get; set; } = string.Empty;

        // True when the switch is being initiated from the ship editor. The
        // server uses this to decide whether to arm the module-edit cooldown on
        // the newly-active ship (the ship the player is about to step into).
        [Key(3)]
        public bool ForEdit { get; set; }
    }

    [MessagePackObject]
    public class AccountShipDnaRequestPacket
    {
        [Key(0)]
        public string RequestId { get; set; } = string.Empty;

        // When 0 (default), the server falls back to the account's active slot.
        // Clients pass the slot they want to resolve; the server verifies the
        // session owns that slot before returning the DNA string.
        [Key(1)]
        public int ShipSlotId { get; set; }
    }

    [MessagePackObject]
    public class AccountShipDnaResponsePacket
    {
        [Key(0)]
        public string RequestId { get; set; } = string.Empty;

        [Key(1)]
        public bool Success { get; set; }

        [Key(2)]
        public string ErrorMessage { get; set; } = string.Empty;

        /// <summary>
        /// Echoes the slot that was actually resolved, which can differ from the requested 0 when
        /// the server falls back to the active slot.
        /// </summary>
        [Key(3)]
        public int ShipSlotId { get; set; }

        [Key(4)]
        public string ShipVisualDna { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class SwitchActiveShipResponsePacket
    {
        [Key(0)]
        public string RequestId { get; set; } = string.Empty;

        [Key(1)]
        public bool Success { get; set; }

        [Key(2)]
        public string ErrorMessage { get; set; } = string.Empty;

        [Key(3)]
        public int ActiveShipSlotId { get; set; }

        [Key(4)]
        public string ShipVisualDna { get; set; } = string.Empty;

        /// <summary>
        /// True when the previous active ship had a parked world (grid) placement
        /// that the client should restore at its grid position, using <see cref="Placement"/>
        /// and <see cref="PlacementRotation"/>. Mutually exclusive with <see cref="ParkedDock"/>.
        /// </summary>
        [Key(5)]
        public bool ParkedPlacement { get; set; }

        /// <summary>Cell-relative world position to restore, when <see cref="ParkedPlacement"/>.</summary>
        [Key(6)]
        public WorldPos Placement { get; set; }

        /// <summary>Orientation for the restored placement, when <see cref="ParkedPlacement"/>.</summary>
        [Key(7)]
        public Quatf PlacementRotation { get; set; }

        /// <summary>
        /// True when the previous active ship was docked at a station. The client
        /// should initiate the dock flow for the newly-active ship rather than
        /// spawning it freely in space.
        /// </summary>
        [Key(8)]
        public bool ParkedDock { get; set; }
    }

    [MessagePackObject]
    public class RecycleAccountShipRequestPacket
    {
        [Key(0)]
        public string RequestId { get; set; } = string.Empty;

        /// <summary>The inactive ship slot to recycle.</summary>
        [Key(1)]
        public int ShipSlotId { get; set; }

        /// <summary>
        /// Service Provider the client is currently quoting against. Must be the
        /// one the player is "connected to" client-side (highlighted in the
        /// SP Browser); the server re-resolves it from the DB and looks up the
        /// RecyclingPrice for the credit reward.
        /// </summary>
        [Key(2)]
        public string ServiceProviderId { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class RecycleAccountShipResponsePacket
    {
        [Key(0)]
        public string RequestId { get; set; } = string.Empty;

        [Key(1)]
        public bool Success { get; set; }

        [Key(2)]
        public string ErrorMessage { get; set; } = string.Empty;

        /// <summary>
        /// The active slot after recycling, so the client can refresh its selection.
        /// </summary>
        [Key(3)]
        public int ActiveShipSlotId { get; set; }
    }

    [MessagePackObject]
    public class ApplyShipModuleEditRequestPacket
    {
        [Key(0)]
        public string RequestId { get; set; } = string.Empty;

        [Key(1)]
        public int ShipSlotId { get; set; }

        [Key(2)]
        public string FinalShipDna { get; set; } = string.Empty;

        /// <summary>
        /// The parallel lists StockDefinitionIds, StockQuantities and StockStorageIds are matched
        /// by index, so they are expected to stay the same length and order.
        /// </summary>
        [Key(3)]
        public List<int> StockDefinitionIds { get; set; } = new List<int>();

        [Key(4)]
        public List<int> StockQuantities { get; set; } = new List<int>();

        [Key(5)]
        public List<string> StockStorageIds { get; set; } = new List<string>();

        /// <summary>
        /// StoreDefinitionIds and StoreQuantities are also paired by index.
        /// </summary>
        [Key(6)]
        public List<int> StoreDefinitionIds { get; set; } = new List<int>();

        [Key(7)]
        public List<int> StoreQuantities { get; set; } = new List<int>();

        [Key(8)]
        public List<int> CraftDefinitionIds { get; set; } = new List<int>();

        [Key(9)]
        public string ServiceProviderId { get; set; } = string.Empty;

        /// <summary>
        /// Key 10 comes after ServiceProviderId because keys are appended, not grouped; CraftSteps
        /// pairs by index with CraftDefinitionIds.
        /// </summary>
        [Key(10)]
        public List<int> CraftSteps { get; set; } = new List<int>();
    }
}
