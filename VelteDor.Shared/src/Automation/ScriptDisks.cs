using System;

namespace VelteDor.Shared.Automation
{
    /// <summary>Naming, for a Script Disk and for a Computer Slot. A disk is
    /// either <b>Empty</b> or <b>Loaded</b>, and both client and server have
    /// to agree on those names and on how a slot's key is written.</summary>
    public static class ScriptDisks
    {
        /// <summary>
        /// IsDisk compares these ordinally, so the exact case is part of what both sides must agree
        /// on.
        /// </summary>
        public const string EmptyName = "Script Disk Empty";
        public const string LoadedName = "Script Disk Loaded";

        /// <summary>What a Script Disk is on the ship's list, beside its own
        /// name.</summary>
        public const string ComputerDeviceName = "Computing Module";

        /// <summary>What a Computer Slot is in a complex's own list.</summary>
        public const string SlotDeviceName = "Computer Slot";

        /// <summary>The prefix every Computer Slot's key carries, so a slot
        /// can be told from an ordinary city device without looking anything
        /// up.</summary>
        public const string SlotKeyPrefix = "CS:";

        /// <summary>A slot's capacity.</summary>
        public const int SlotCapacityM3 = 1;

        /// <summary>A slot's state: nothing in it, an <b>Empty</b> disk, or a
        /// <b>Loaded</b> one.</summary>
        public const int SlotNoDisk = 0;
        /// <summary>
        /// The slot states 0, 1 and 2 are a shared number, so client and server must keep the same
        /// values.
        /// </summary>
        public const int SlotEmptyDisk = 1;
        public const int SlotLoadedDisk = 2;

        /// <summary>Is this one of a Script Disk's two states?</summary>
        public static bool IsDisk(string itemName)
        {
            return string.Equals(itemName, EmptyName, StringComparison.Ordinal)
                || string.Equals(itemName, LoadedName, StringComparison.Ordinal);
        }

        /// <summary>The key of a complex's Computer Slot. It is made here,
        /// never looked up.</summary>
        public static string SlotKey(int cityId)
        {
            // Always written with invariant digits, e.g. city 42 gives "CS:42", so both sides make
            // the same key.
            return SlotKeyPrefix + cityId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Is this key one of the game's Computer Slots?</summary>
        public static bool IsSlotKey(string key)
        {
            // Any key with the prefix counts, even one with no number after it; a null key gives
            // false.
            return key != null && key.StartsWith(SlotKeyPrefix, System.StringComparison.Ordinal);
        }
    }
}
