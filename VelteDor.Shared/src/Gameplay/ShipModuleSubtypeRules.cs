/*
 * Caps how many modules of a subtype a ship may carry and checks whether a module list can be
 * boarded and flown. Each module is looked up by prefab name through ItemDatabase, and an item
 * listing several subtypes counts toward each capped one. CanAddModule judges one prospective
 * prefab against the current list, while TryValidateShipModules recounts a whole list.
 * TryCheckDrivable runs ordered gates and reports the first failure.
 */
using System.Collections.Generic;
using VelteDor.Shared.Items;

namespace VelteDor.Shared.Gameplay
{
    public static class ShipModuleSubtypeRules
    {
        /// <summary>
        /// Subtypes missing from this table have no limit; Cockpit is the only one capped here, at
        /// one per ship.
        /// </summary>
        private static readonly Dictionary<ItemSubtype, int> MaxPerShip = new Dictionary<ItemSubtype, int>
        {
            [ItemSubtype.Cockpit] = 1
        };

        public static bool CanAddModule(IReadOnlyList<ShipModuleData> modules, string prefabName, out string error)
        {
            error = string.Empty;
            if (modules == null || string.IsNullOrWhiteSpace(prefabName))
            {
                return true;
            }

            ItemDefinition item = ItemDatabase.GetItemByName(prefabName);
            // A prefab the database doesn't know, or one with no subtypes, is never limited, so it
            // is allowed.
            if (item == null || item.Subtypes.Length == 0)
            {
                return true;
            }

            foreach (ItemSubtype subtype in item.Subtypes)
            {
                if (!MaxPerShip.TryGetValue(subtype, out int max))
                {
                    continue;
                }

                // The new module isn't in the list yet, so reaching the cap already refuses it:
                // with one cockpit present, the count is 1, 1 >= 1 holds, and a second cockpit is
                // rejected.
                if (CountSubtype(modules, subtype) >= max)
                {
                    error = BuildLimitError(subtype);
                    return false;
                }
            }

            return true;
        }

        public static bool TryValidateShipModules(IReadOnlyList<ShipModuleData> modules, out string error)
        {
            error = string.Empty;
            if (modules == null || modules.Count == 0)
            {
                return true;
            }

            // Counts accumulate per subtype across the whole list rather than per module.
            Dictionary<ItemSubtype, int> counters = new Dictionary<ItemSubtype, int>();
            for (int i = 0; i < modules.Count; i++)
            {
                ShipModuleData module = modules[i];
                if (module == null || string.IsNullOrWhiteSpace(module.PrefabName))
                {
                    continue;
                }

                ItemDefinition item = ItemDatabase.GetItemByName(module.PrefabName);
                if (item == null || item.Subtypes.Length == 0)
                {
                    continue;
                }

                foreach (ItemSubtype subtype in item.Subtypes)
                {
                    if (!MaxPerShip.TryGetValue(subtype, out int max))
                    {
                        continue;
                    }

                    counters.TryGetValue(subtype, out int current);
                    current++;
                    counters[subtype] = current;

                    // Here the module is already counted, so only going past the cap fails: a
                    // second cockpit makes current 2, and 2 > 1 fails with the cockpit message.
                    if (current > max)
                    {
                        error = BuildLimitError(subtype);
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Pre-flight for boarding: can <paramref name="modules"/> actually be flown? Checking here lets every boarding path
        /// refuse to spawn the pilot instead of leaving a ship that can't move.
        /// </summary>
        public static bool TryCheckDrivable(IReadOnlyList<ShipModuleData> modules, out string error)
        {
            error = string.Empty;

            // Gates run from cheapest to costliest, and each returns only its own message, so the
            // player sees one problem at a time.
            if (modules == null || modules.Count == 0)
            {
                error = "This ship has no modules. Add a cockpit and an engine before boarding it.";
                return false;
            }

            if (CountSubtype(modules, ItemSubtype.Cockpit) == 0)
            {
                error = "This ship has no cockpit. Add one before boarding it.";
                return false;
            }

            if (CountSubtype(modules, ItemSubtype.Engine) == 0)
            {
                error = "This ship has no engine. Add one before boarding it.";
                return false;
            }

            // An engine alone is not enough: it supplies no thrust until a feed part and a compatible thrust part feed it.
            if (EngineSystem.Compute(modules).ThrustN <= 0f)
            {
                error = "This ship's engine has no thrust. Fit a feed part and a thrust part of the same family into it before boarding.";
                return false;
            }

            // Scale gate: the modules must fit inside their (bigger-with-size) hull. Only applies when the item database is loaded.
            if (ItemDatabase.IsInitialized)
            {
                // ShipScale gets the database lookup as a delegate and reports whether the hull
                // has room; OverText is shown to the player as-is.
                ShipDesignReport report = ShipScale.Evaluate(modules, ItemDatabase.GetItemByName);
                if (!report.Fits)
                {
                    error = "This ship has more internal modules than it has room for (" + report.OverText + "). Remove some, or build it bigger.";
                    return false;
                }
            }

            return true;
        }

        public static bool IsDrivable(IReadOnlyList<ShipModuleData> modules)
        {
            // Same gates as TryCheckDrivable, with the message thrown away.
            return TryCheckDrivable(modules, out string _);
        }

        /// <summary>
        /// Counts modules, not subtype entries, so a module counts once even if its item lists the
        /// subtype twice; null entries, blank prefab names and unknown items are skipped.
        /// </summary>
        private static int CountSubtype(IReadOnlyList<ShipModuleData> modules, ItemSubtype subtype)
        {
            int count = 0;
            for (int i = 0; i < modules.Count; i++)
            {
                ShipModuleData module = modules[i];
                if (module == null || string.IsNullOrWhiteSpace(module.PrefabName))
                {
                    continue;
                }

                ItemDefinition item = ItemDatabase.GetItemByName(module.PrefabName);
                if (item != null && item.HasSubtype(subtype))
                {
                    count++;
                }
            }

            return count;
        }

        private static string BuildLimitError(ItemSubtype subtype)
        {
            if (subtype == ItemSubtype.Cockpit)
            {
                return "Only one cockpit module is allowed per ship.";
            }

            // Subtypes other than Cockpit get a generic message built from the enum name.
            return $"Too many {subtype} modules on this ship.";
        }
    }
}
