using System;
using System.Collections.Generic;
using VelteDor.Server.Net;
using VelteDor.Shared.Items;
using VelteDor.Shared.Items.Extensions;

namespace VelteDor.Server.Services
{
    /// <summary>
    /// The onboard magazine a rocket/missile launcher keeps — its hold of loaded
    /// rounds and which ammunition they are.
    /// </summary>
    public class RocketMagazineService
    {
        private readonly IInventoryService _inventory;

        public RocketMagazineService(IInventoryService inventory)
        {
            _inventory = inventory;
        }

        public static int GetRounds(PlayerSession session, string moduleKey)
        {
            // A launcher with no entry has never been loaded or was cleared, and counts as empty.
            return session.RocketsLoadedByModule.TryGetValue(moduleKey, out int n) ? n : 0;
        }

        /// Linked launchers behind ONE launcher key (a whole battery is
        /// "name|0,1,...").
        public static int ModuleCountFromKey(string moduleKey)
        {
            if (string.IsNullOrEmpty(moduleKey))
            {
                return 1;
            }

            // Only commas after the pipe are counted, so "name|0,1,2" gives 3 and "name|" or a
            // plain name gives 1.
            int pipe = moduleKey.IndexOf('|');
            if (pipe < 0 || pipe == moduleKey.Length - 1)
            {
                return 1;
            }

            int count = 1;
            for (int i = pipe + 1; i < moduleKey.Length; i++)
            {
                if (moduleKey[i] == ',')
                {
                    count++;
                }
            }

            return count;
        }

        public static int EffectiveCapacity(ModuleStats weapon, string moduleKey)
        {
            // A battery's magazine holds one launcher's rounds per tube, so 6 rounds over
            // "name|0,1" gives 12.
            return weapon.MagazineRounds() * ModuleCountFromKey(moduleKey);
        }

        /// <summary>
        /// Splits a launcher key into its launcher NAME and the module slots it
        /// covers. A single launcher's key is just its name; a battery's key is
        /// "name|0,1,...".
        /// </summary>
        private static (string name, HashSet<int> slots) ParseKey(string moduleKey)
        {
            var slots = new HashSet<int>();
            if (string.IsNullOrEmpty(moduleKey))
            {
                return (string.Empty, slots);
            }

            int pipe = moduleKey.IndexOf('|');
            if (pipe < 0)
            {
                return (moduleKey, slots);
            }

            // Slot text that does not parse as an integer is dropped, so "name|0,x" covers slot 0
            // alone.
            string name = moduleKey.Substring(0, pipe);
            foreach (string part in moduleKey.Substring(pipe + 1).Split(','))
            {
                if (int.TryParse(part.Trim(), out int slot))
                {
                    slots.Add(slot);
                }
            }

            return (name, slots);
        }

        /// <summary>
        /// Every magazine whose key is this one or names the same launcher with
        /// an overlapping module slot — they load the SAME tubes, so they must
        /// share one magazine.
        /// </summary>
        private static List<string> KeysSharingALauncher(PlayerSession session, string moduleKey)
        {
            var (name, slots) = ParseKey(moduleKey);
            var related = new List<string>();
            foreach (string other in session.RocketsLoadedByModule.Keys)
            {
                var (otherName, otherSlots) = ParseKey(other);
                // Launcher names match case-insensitively, but the key itself must match exactly
                // to count as the same key.
                if (!string.Equals(otherName, name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A plain key has no slots and overlaps nothing, so it only ever matches itself,
                // never a battery.
                if (other == moduleKey || otherSlots.Overlaps(slots))
                {
                    related.Add(other);
                }
            }

            return related;
        }

        /// <summary>
        /// The ammunition definition currently loaded into this launcher,
        /// or 0 if nothing is loaded because the magazine is empty or unknown.
        /// </summary>
        public static int GetLoadedAmmo(PlayerSession session, string moduleKey)
        {
            return session.LoadedAmmoByModule.TryGetValue(moduleKey, out int def) ? def : 0;
        }

        /// <summary>
        /// Loads a rocket magazine from matching ammunition in the given cargo
        /// hold. Returns the number of rounds loaded.
        /// </summary>
        public async System.Threading.Tasks.Task<int> LoadAsync(PlayerSession session, ModuleStats weapon, string moduleKey, int ammoDefinitionId, Guid shipCargoId, int serverTick, int tickRateHz)
        {
            // Resolve the definition up front and refuse anything this launcher
            // cannot fire.
            if (ammoDefinitionId <= 0)
            {
                return 0;
            }

            ItemDefinition ammoDef = ItemDatabase.GetItem(ammoDefinitionId);
            if (ammoDef == null || !weapon.AcceptsAmmunitionName(ammoDef.Name))
            {
                return 0; // Unknown ammunition or the wrong class of it.
            }

            // A launcher without a magazine only records the selected ammunition; nothing is drawn
            // from cargo and 0 is returned.
            if (!weapon.HasMagazine())
            {
                session.LoadedAmmoByModule[moduleKey] = ammoDefinitionId;
                return 0;
            }

            // Return whatever this launcher, and any battery sharing it, still
            // holds back into cargo first.
            if (!await RefundSharedLaunchersAsync(session, moduleKey, shipCargoId))
            {
                return 0; // A refund failed; the kept rounds stay in the magazine.
            }

            // The refund runs first, so rounds just put back into cargo are counted again below
            // and a reload loses none.
            int capacity = EffectiveCapacity(weapon, moduleKey);

            // Only the SELECTED ammunition in cargo counts toward a load.
            int cargoCount = CountInCargo(session, shipCargoId, ammoDefinitionId);
            // A load takes the whole capacity when cargo allows, otherwise everything aboard; 12
            // capacity with 5 aboard loads 5.
            int toLoad = Math.Min(capacity, cargoCount);
            if (toLoad <= 0)
            {
                return 0;
            }

            // A battery's one magazine serves all its tubes.
            var consume = await _inventory.ConsumeItemAsync(session.AccountId, shipCargoId, ammoDefinitionId, toLoad, Guid.NewGuid(), "MagazineLoad");
            // If the cargo draw fails the magazine stays cleared from the refund above, with the
            // rounds left in cargo.
            if (!consume.Success)
            {
                return 0;
            }

            session.RocketsLoadedByModule[moduleKey] = toLoad;
            session.LoadedAmmoByModule[moduleKey] = ammoDefinitionId;

            // The launcher is ready again after a full reload.
            int fullReloadTicks = Math.Max(1, (int)Math.Ceiling(weapon.FullReloadSeconds() * tickRateHz));
            session.ReloadReadyTickByModule[moduleKey] = serverTick + fullReloadTicks;
            return toLoad;
        }

        /// <summary>
        /// Drains every magazine that is the SAME launcher as this one — its own
        /// key and any battery key sharing a module — to the player's cargo. Returns
        /// false when any of them could not be put back.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> RefundSharedLaunchersAsync(PlayerSession session, string moduleKey, Guid shipCargoId)
        {
            // Each shared key is refunded separately, so one failed refund leaves only that
            // magazine full while the others are drained.
            bool allReturned = true;
            foreach (string key in KeysSharingALauncher(session, moduleKey))
            {
                allReturned &= await RefundAsync(session, key, shipCargoId);
            }
            return allReturned;
        }

        /// <summary>
        /// Returns all unfired rounds in a magazine to cargo and clears it. Returns
        /// true when the magazine is now empty — whether or not there was anything to
        /// refund — and false when the rounds could not be put back,
        /// so the caller leaves the magazine intact instead of destroying goods.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> RefundAsync(
            PlayerSession session,
            string moduleKey,
            Guid shipCargoId)
        {
            int rounds = GetRounds(session, moduleKey);
            int ammoId = GetLoadedAmmo(session, moduleKey);
            // A magazine with no rounds or no known ammunition has nothing to return and is simply
            // cleared.
            if (rounds <= 0 || ammoId <= 0)
            {
                ClearMagazine(session, moduleKey);
                return true;
            }

            var add = await _inventory.AddItemAsync(
                session.AccountId,
                shipCargoId,
                ammoId,
                rounds,
                Guid.NewGuid(),
                "MagazineRefund");
            // The magazine is cleared only after cargo accepts the rounds, so a failed add leaves
            // both counts as they were.
            if (!add.Success)
            {
                Console.WriteLine(
                    $"[RocketMagazine] Refund of {rounds}x item {ammoId} FAILED for '{moduleKey}' — " +
                    "rockets kept in the magazine rather than destroyed.");
                return false;
            }

            ClearMagazine(session, moduleKey);
            return true;
        }

        /// <summary>
        /// Reloads a launcher's magazine from the cargo hold: with the ammunition
        /// already loaded if enough of it is aboard, otherwise with the first
        /// compatible ammunition that fills it, else the most plentiful one.
        /// </summary>
        public async System.Threading.Tasks.Task AutoReloadAsync(
            PlayerSession session,
            ModuleStats weapon,
            string moduleKey,
            Guid shipCargoId,
            int serverTick,
            int tickRateHz)
        {
            if (!weapon.HasMagazine())
            {
                return;
            }

            int capacity = EffectiveCapacity(weapon, moduleKey);

            int chosen = 0;
            int currentAmmoId = GetLoadedAmmo(session, moduleKey);
            // The loaded ammunition is kept only if it can fill the whole magazine; a partial
            // stock of it loses to other types.
            if (currentAmmoId > 0 && CountInCargo(session, shipCargoId, currentAmmoId) >= capacity)
            {
                chosen = currentAmmoId;
            }
            else
            {
                int bestCount = 0;
                // Ids come in ascending order, so the lowest id that fills the magazine wins, and
                // among partial stocks the first largest count is kept.
                foreach (int defId in CompatibleAmmoInCargo(session, weapon, shipCargoId))
                {
                    int n = CountInCargo(session, shipCargoId, defId);
                    if (n >= capacity)
                    {
                        chosen = defId;
                        break;
                    }

                    if (n > bestCount)
                    {
                        bestCount = n;
                        chosen = defId;
                    }
                }
            }

            // Any rounds still in the magazine are cleared here without being returned to cargo.
            ClearMagazine(session, moduleKey);

            if (chosen <= 0)
            {
                return;
            }

            // Capacity is computed the same way as above, so toLoad is the lesser of a full
            // magazine and the chosen stock.
            int capToLoad = EffectiveCapacity(weapon, moduleKey);
            int cargoCount = CountInCargo(session, shipCargoId, chosen);
            int toLoad = Math.Min(capToLoad, cargoCount);
            if (toLoad <= 0)
            {
                return;
            }

            var consume = await _inventory.ConsumeItemAsync(
                session.AccountId,
                shipCargoId,
                chosen,
                toLoad,
                Guid.NewGuid(),
                "MagazineAutoReload");
            if (!consume.Success)
            {
                return;
            }

            session.RocketsLoadedByModule[moduleKey] = toLoad;
            session.LoadedAmmoByModule[moduleKey] = chosen;
            int fullReloadTicks = Math.Max(1, (int)Math.Ceiling(weapon.FullReloadSeconds() * tickRateHz));
            session.ReloadReadyTickByModule[moduleKey] = serverTick + fullReloadTicks;
        }

        private static void ClearMagazine(PlayerSession session, string moduleKey)
        {
            session.RocketsLoadedByModule.Remove(moduleKey);
            session.LoadedAmmoByModule.Remove(moduleKey);
        }

        /// <summary>
        /// The distinct ammunition definition ids in the player's cargo that this
        /// rocket launcher accepts, sorted ascending.
        /// </summary>
        public static List<int> CompatibleAmmoInCargo(PlayerSession session, ModuleStats weapon, Guid shipCargoId)
        {
            var found = new SortedSet<int>();
            // Cargo is matched by the ship cargo id's string form, compared case-insensitively
            // with each item's StorageId.
            string storage = shipCargoId.ToString();
            var inventory = session.Inventory;
            if (inventory == null)
            {
                return new List<int>();
            }

            foreach (var item in inventory)
            {
                if (item == null || item.Quantity <= 0 || !string.Equals(item.StorageId, storage, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                ItemDefinition def = ItemDatabase.GetItem(item.DefinitionId);
                // Filtered by the launcher's own ammunition naming rule.
                if (def != null && weapon.AcceptsAmmunitionName(def.Name))
                {
                    // The sorted set removes repeats when one ammunition is split across several
                    // stacks.
                    found.Add(item.DefinitionId);
                }
            }

            return new List<int>(found);
        }

        private static int CountInCargo(PlayerSession session, Guid shipCargoId, int definitionId)
        {
            string storage = shipCargoId.ToString();
            int total = 0;
            var inventory = session.Inventory;
            if (inventory == null)
            {
                return 0;
            }

            foreach (var item in inventory)
            {
                if (item == null || item.DefinitionId != definitionId)
                {
                    continue;
                }

                if (!string.Equals(item.StorageId, storage, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Quantities of every stack of this definition in this cargo are summed; a null
                // inventory counts as none.
                total += item.Quantity;
            }

            return total;
        }
    }
}
