using System;
using System.Collections.Generic;
using System.Text;
using VelteDor.Shared.Items;

namespace VelteDor.Shared.Gameplay
{
    /// <summary>
    /// Socket-based fitting: engine hull blocks have slots, and parts fit into those slots and move with the ship when it's
    /// driven. A part belongs to at most one slot of one such block.
    /// </summary>
    public static class ShipFitting
    {
        /// <summary>
        /// Metadata prefix for the fittings block, "~f:partIndex&gt;hostIndex;...", for example
        /// "~f:3&gt;1;4&gt;1" fits modules 3 and 4 into module 1.
        /// </summary>
        public const string MetaPrefix = "~f:";
        /// <summary>Metadata prefix saying which slot each fitted part sits in (so the layout survives editing):
        /// "~o:0=2;1=0".</summary>
        public const string SlotMetaPrefix = "~o:";
        /// <summary>
        /// Highest slot index accepted when reading "~o:" metadata; indices above it are skipped,
        /// so a bad save can't store an arbitrarily large index.
        /// </summary>
        private const int MaxSlotIndex = 63;
        /// <summary>Sent as the uninstall "hint" to mean "no fitting context" for a LOOSE part: it never matches a real
        /// fitted host's position, so a twin part coinciding on another slot can't be the one removed.</summary>
        public const float LooseUninstallHint = -9999f;

        /// <summary>
        /// Resolves a module's stats through the item database; null when the module has no prefab
        /// or the database isn't loaded, which makes every slot rule below treat it as neither host
        /// nor part.
        /// </summary>
        private static ModuleStats StatsOf(ShipModuleData module)
        {
            if (module == null || string.IsNullOrWhiteSpace(module.PrefabName) || !ItemDatabase.IsInitialized)
            {
                return null;
            }
            return ItemDatabase.GetItemByName(module.PrefabName)?.ModuleStats;
        }

        /// <summary>How many slots a host module exposes (0 = it isn't one).</summary>
        public static int SlotsOf(ShipModuleData host)
        {
            // Only engine blocks host slots, each with exactly two; every other module reports 0.
            return ShipSlotLimits.IsEngine(StatsOf(host)) ? 2 : 0;
        }

        /// <summary>The slot kind a host offers.</summary>
        public static string SlotKindOfHost(ShipModuleData host)
        {
            return "Engine";
        }

        /// <summary>
        /// Only parts whose slot type is Engine count as fittable; anything else, including unknown
        /// stats, gives "".
        /// </summary>
        private static string PartKindOf(ModuleStats stats)
        {
            if (!ShipSlotTypes.TryGet(stats, out ShipSlotType slotType) || slotType != ShipSlotType.Engine)
            {
                return string.Empty;
            }
            return "Engine";
        }

        /// <summary>The slot kind a part asks for, taken from its slot type ("" = it doesn't go into a slot).</summary>
        public static string SlotKindOfPart(ShipModuleData part)
        {
            return PartKindOf(StatsOf(part));
        }

        /// <summary>Whether a module is the kind of part that fits into a slot.</summary>
        public static bool IsFittablePart(ShipModuleData part)
        {
            return SlotKindOfPart(part).Length > 0;
        }

        /// <summary>Whether a prefab is the kind of part that fits into a slot (same rule as <see cref="IsFittablePart"/>,
        /// but by name).</summary>
        public static bool IsFittablePartName(string prefabName)
        {
            return SlotKindOfPartName(prefabName).Length > 0;
        }

        /// <summary>The slot kind a prefab carries (by name; "" = it doesn't go into a slot).</summary>
        public static string SlotKindOfPartName(string prefabName)
        {
            if (string.IsNullOrWhiteSpace(prefabName) || !ItemDatabase.IsInitialized)
            {
                return string.Empty;
            }
            return PartKindOf(ItemDatabase.GetItemByName(prefabName)?.ModuleStats);
        }

        /// <summary>The modules fitted onto a host, in list order.</summary>
        public static List<ShipModuleData> PartsOf(IReadOnlyList<ShipModuleData> modules, ShipModuleData host)
        {
            List<ShipModuleData> parts = new List<ShipModuleData>();
            if (modules == null || host == null)
            {
                return parts;
            }
            for (int i = 0; i < modules.Count; i++)
            {
                // Matches by reference, so a deserialised copy of the host doesn't count as the
                // same host.
                if (ReferenceEquals(modules[i].Host, host))
                {
                    parts.Add(modules[i]);
                }
            }
            return parts;
        }

        /// <summary>Refit keys per fitted module ("prefab#ordinal", in list order); the ordinal counts the fitted modules
        /// of that prefab.</summary>
        public static Dictionary<ShipModuleData, string> PartKeysOf(IReadOnlyList<ShipModuleData> modules)
        {
            Dictionary<ShipModuleData, string> keys = new Dictionary<ShipModuleData, string>();
            Dictionary<string, int> counters = new Dictionary<string, int>(StringComparer.Ordinal);
            if (modules == null)
            {
                return keys;
            }
            foreach (ShipModuleData module in modules)
            {
                if (module.Host == null)
                {
                    continue;
                }
                // Ordinals start at 1 per prefab, so two fitted thrusters of one prefab get keys
                // "X#1" and "X#2" in list order; reordering the list changes which key each part
                // gets.
                counters[module.PrefabName] = counters.TryGetValue(module.PrefabName, out int count) ? count + 1 : 1;
                keys[module] = module.PrefabName + "#" + counters[module.PrefabName];
            }
            return keys;
        }

        /// <summary>Slots already taken on a host.</summary>
        public static int UsedSlots(IReadOnlyList<ShipModuleData> modules, ShipModuleData host)
        {
            return PartsOf(modules, host).Count;
        }

        /// <summary>Free slots on a host.</summary>
        public static int FreeSlots(IReadOnlyList<ShipModuleData> modules, ShipModuleData host)
        {
            // Clamped at 0 so a host loaded with more parts than slots reports no free slot
            // instead of a negative count.
            return Math.Max(0, SlotsOf(host) - UsedSlots(modules, host));
        }

        /// <summary>All the host modules in a list (blocks with slots), in list order.</summary>
        public static List<ShipModuleData> Hosts(IReadOnlyList<ShipModuleData> modules)
        {
            List<ShipModuleData> hosts = new List<ShipModuleData>();
            if (modules == null)
            {
                return hosts;
            }
            for (int i = 0; i < modules.Count; i++)
            {
                // A module that is itself fitted is never a host, even if its prefab would have
                // slots.
                if (modules[i].Host == null && SlotsOf(modules[i]) > 0)
                {
                    hosts.Add(modules[i]);
                }
            }
            return hosts;
        }

        /// <summary>Whether a part can go into a host. <paramref name="error"/> explains a refusal.</summary>
        public static bool CanFit(IReadOnlyList<ShipModuleData> modules, ShipModuleData part, ShipModuleData host, out string error)
        {
            error = string.Empty;
            if (part == null || host == null || ReferenceEquals(part, host))
            {
                error = "Nothing to fit.";
                return false;
            }
            if (!IsFittablePart(part))
            {
                error = "That part does not go into a slot.";
                return false;
            }
            // Fittings are one level deep: the target can't itself be fitted, and the part can't
            // already be holding parts.
            if (host.Host != null || PartsOf(modules, part).Count > 0)
            {
                error = "A fitted part cannot hold other parts.";
                return false;
            }
            if (!ModuleSlots.Accepts(SlotKindOfHost(host), SlotKindOfPart(part)))
            {
                error = "That part does not fit this kind of slot.";
                return false;
            }
            // Moving a part within its own host needs no free slot, since it already uses one.
            if (ReferenceEquals(part.Host, host))
            {
                return true;
            }
            if (FreeSlots(modules, host) <= 0)
            {
                error = "No free slot.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Puts a part into a specific slot of a host (a free one if <paramref name="slot"/> is -1). Every fitted part's index
        /// is pinned to its current cell first, so the existing layout can't slide. <paramref name="error"/> explains a refusal.
        /// </summary>
        public static bool Fit(IReadOnlyList<ShipModuleData> modules, ShipModuleData part, ShipModuleData host, out string error, int slot = -1)
        {
            if (!CanFit(modules, part, host, out error))
            {
                return false;
            }

            // Both the old and the new host are pinned before the move, so parts placed by
            // fallback keep their visible cells instead of shifting when this part leaves or
            // arrives.
            if (part.Host != null)
            {
                PinSlots(modules, part.Host);
            }
            PinSlots(modules, host);

            ShipModuleData[] layout = SlotLayout(modules, host);
            int target = slot;
            if (target < 0)
            {
                // With no slot requested, a part already on this host stays in its own cell;
                // otherwise it takes the first null cell.
                if (ReferenceEquals(part.Host, host) && part.SlotIndex >= 0)
                {
                    target = part.SlotIndex;
                }
                else
                {
                    target = Array.IndexOf(layout, null);
                }
            }
            // A target equal to the part's own cell is allowed, so re-fitting to the same slot
            // succeeds.
            if (target < 0 || target >= layout.Length || (layout[target] != null && !ReferenceEquals(layout[target], part)))
            {
                error = "That slot is taken.";
                return false;
            }

            part.Host = host;
            part.SlotIndex = target;
            return true;
        }

        /// <summary>Removes a part's slot assignment, leaving it loose.</summary>
        public static void Unfit(ShipModuleData part)
        {
            if (part == null)
            {
                return;
            }
            part.Host = null;
            part.SlotIndex = -1;
        }

        /// <summary>The fitted parts of a host laid out by their stored slot indices (null cells = free): parts are placed at
        /// their own slot, and any part whose slot is taken/invalid fills the first free cell.</summary>
        public static ShipModuleData[] SlotLayout(IReadOnlyList<ShipModuleData> modules, ShipModuleData host)
        {
            int slots = host == null ? 0 : Math.Max(0, SlotsOf(host));
            ShipModuleData[] layout = new ShipModuleData[slots];
            if (slots == 0)
            {
                return layout;
            }
            List<ShipModuleData> unplaced = new List<ShipModuleData>();
            List<ShipModuleData> parts = PartsOf(modules, host);
            int i;
            int j;
            int free;
            // First pass places parts at valid, unclaimed stored indices; duplicates and
            // out-of-range indices fall through to the second pass. With two slots, parts stored
            // at 1, 1 and -1 give [-, A] then [B, A], and the third part is left out.
            for (i = 0; i < parts.Count; i++)
            {
                ShipModuleData part = parts[i];
                int s = part.SlotIndex;
                if (s >= 0 && s < slots && layout[s] == null)
                {
                    layout[s] = part;
                }
                else
                {
                    unplaced.Add(part);
                }
            }

            free = 0;
            for (j = 0; j < unplaced.Count; j++)
            {
                while (free < slots && layout[free] != null)
                {
                    free++;
                }
                // Parts beyond the slot count are left out of the layout, so they have no cell
                // even though their Host is set.
                if (free >= slots)
                {
                    break;
                }
                layout[free] = unplaced[j];
            }
            return layout;
        }

        /// <summary>Writes each fitted part's current slot cell into its <see cref="ShipModuleData.SlotIndex"/>, returning how many
        /// changed, so the indices of parts already fitted keep pointing at their cells.</summary>
        public static int PinSlots(IReadOnlyList<ShipModuleData> modules, ShipModuleData host)
        {
            // Does nothing while the item database isn't loaded, because SlotsOf would then report
            // 0 slots and the layout would be empty.
            if (host == null || modules == null || !ItemDatabase.IsInitialized)
            {
                return 0;
            }
            ShipModuleData[] layout = SlotLayout(modules, host);
            int changed = 0;
            for (int i = 0; i < layout.Length; i++)
            {
                if (layout[i] != null && layout[i].SlotIndex != i)
                {
                    layout[i].SlotIndex = i;
                    changed++;
                }
            }
            return changed;
        }

        /// <summary>Pins every host's parts (<see cref="PinSlots"/>), so saved layouts are fully explicit. Returns parts changed.</summary>
        public static int PinAll(IReadOnlyList<ShipModuleData> modules)
        {
            if (modules == null || !ItemDatabase.IsInitialized)
            {
                return 0;
            }
            int changed = 0;
            // Each host is pinned once even when several parts point to it.
            HashSet<ShipModuleData> done = new HashSet<ShipModuleData>();
            for (int i = 0; i < modules.Count; i++)
            {
                ShipModuleData host = modules[i].Host;
                if (host != null && done.Add(host))
                {
                    changed += PinSlots(modules, host);
                }
            }
            return changed;
        }

        /// <summary>A part's visual slot cell on its host (-1 if it isn't fitted).</summary>
        public static int CellOf(IReadOnlyList<ShipModuleData> modules, ShipModuleData part)
        {
            if (part == null || part.Host == null)
            {
                return -1;
            }
            return Array.IndexOf(SlotLayout(modules, part.Host), part);
        }

        /// <summary>Detaches every part of a host. Returns how many were loosened.</summary>
        public static int DetachAll(IReadOnlyList<ShipModuleData> modules, ShipModuleData host)
        {
            int count = 0;
            for (int i = 0; i < modules.Count; i++)
            {
                // Leaves this host's fitted parts loose; the host itself is untouched. The modules
                // list must not be null.
                if (ReferenceEquals(modules[i].Host, host))
                {
                    modules[i].Host = null;
                    modules[i].SlotIndex = -1;
                    count++;
                }
            }
            return count;
        }

        /// <summary>Drops parts whose host is gone or that don't legally fit it (safety net for saves edited by hand or patched).
        /// Returns how many were loosened.</summary>
        public static int Reconcile(IList<ShipModuleData> modules)
        {
            int removed;
            if (modules == null || !ItemDatabase.IsInitialized)
            {
                return 0;
            }
            removed = 0;

            // Works on a copy of the list; the modules are the same objects, so changes still
            // reach the caller.
            List<ShipModuleData> moduleList = new List<ShipModuleData>(modules);
            Dictionary<ShipModuleData, int> used = new Dictionary<ShipModuleData, int>();
            for (int i = 0; i < moduleList.Count; i++)
            {
                ShipModuleData part = moduleList[i];
                ShipModuleData host = part.Host;
                if (host == null)
                {
                    continue;
                }
                bool keep = moduleList.Contains(host) && !ReferenceEquals(host, part) && host.Host == null
                            && IsFittablePart(part) && ModuleSlots.Accepts(SlotKindOfHost(host), SlotKindOfPart(part));
                if (keep)
                {
                    // Parts are counted in list order, so when a host is over capacity the later
                    // parts in the list are the ones loosened.
                    used.TryGetValue(host, out int n);
                    if (n + 1 > SlotsOf(host))
                    {
                        keep = false; // too many parts on this host isn't a legal fit
                    }
                    else
                    {
                        used[host] = n + 1;
                    }
                }
                if (!keep)
                {
                    part.Host = null;
                    part.SlotIndex = -1;
                    removed++;
                }
            }
            // Freeze the (now consistent) arrangement so it can't slide later.
            PinAll(moduleList);
            return removed;
        }

        /// <summary>Fits every loose fittable part into a free slot on a host: a specialty part goes into its OWN kind of slot
        /// when one is free; a General part takes whatever slot remains. Parts beyond the hosts' slots stay loose. Returns how
        /// many parts were fitted. Pins every layout so the saved file is fully explicit.</summary>
        public static int AutoFit(IList<ShipModuleData> modules)
        {
            if (modules == null || !ItemDatabase.IsInitialized)
            {
                return 0;
            }

            List<ShipModuleData> moduleList = new List<ShipModuleData>(modules);
            List<ShipModuleData> hosts = Hosts(moduleList);
            if (hosts.Count == 0)
            {
                return 0;
            }

            Dictionary<ShipModuleData, int> free = new Dictionary<ShipModuleData, int>();
            foreach (ShipModuleData host in hosts)
            {
                free[host] = FreeSlots(moduleList, host);
            }

            // Loose fittable parts in module order.
            List<ShipModuleData> loose = new List<ShipModuleData>();
            foreach (ShipModuleData module in moduleList)
            {
                if (module.Host == null && IsFittablePart(module))
                {
                    loose.Add(module);
                }
            }

            int fitted = 0;
            // Takes the first host in list order with a free, compatible slot. It sets only Host;
            // the slot index is assigned later by PinAll.
            bool Place(ShipModuleData part, bool exactKindOnly)
            {
                string kind = SlotKindOfPart(part);
                foreach (ShipModuleData host in hosts)
                {
                    if (free[host] <= 0)
                    {
                        continue;
                    }
                    string slotKind = SlotKindOfHost(host);
                    if (!ModuleSlots.Accepts(slotKind, kind))
                    {
                        continue;
                    }
                    // Exact-kind pass: the host's kind must equal the part's normalised kind, not
                    // just be accepted by it.
                    if (exactKindOnly && !string.Equals(slotKind, ModuleSlots.NormalizeKind(kind), StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    part.Host = host;
                    free[host]--;
                    fitted++;
                    return true;
                }
                return false;
            }

            // Pass 1: specialty parts into their own kind of slot.
            List<ShipModuleData> general = new List<ShipModuleData>();
            foreach (ShipModuleData part in loose)
            {
                if (!IsGeneral(part) && !Place(part, exactKindOnly: true))
                {
                    general.Add(part); // no dedicated slot left: it can still ride in a General one
                }
            }
            // Pass 2: General parts take what's left; then any specialty part unplaced above.
            foreach (ShipModuleData part in loose)
            {
                if (IsGeneral(part))
                {
                    Place(part, exactKindOnly: false);
                }
            }
            foreach (ShipModuleData part in general)
            {
                Place(part, exactKindOnly: false);
            }
            // Pinning turns the unset slot indices of the newly fitted parts into explicit cells
            // before saving.
            PinAll(moduleList);
            return fitted;

            bool IsGeneral(ShipModuleData part)
            {
                return string.Equals(SlotKindOfPart(part), "General", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>Whether a module list's fittings are consistent (every host exists, fitted parts are fittable and don't chain,
        /// no host's parts exceed its slots).</summary>
        public static bool TryValidate(IReadOnlyList<ShipModuleData> modules, out string error)
        {
            error = string.Empty;
            if (modules == null || !ItemDatabase.IsInitialized)
            {
                // Reports valid when the database isn't loaded, because no stats are available to
                // check against.
                return true;
            }
            Dictionary<ShipModuleData, int> used = new Dictionary<ShipModuleData, int>();
            for (int i = 0; i < modules.Count; i++)
            {
                ShipModuleData part = modules[i];
                ShipModuleData host = part.Host;
                if (host == null)
                {
                    continue;
                }
                bool exists = false;
                // Host must be in the list by reference; a value-equal copy fails here, unlike in
                // IndexOfHost.
                for (int j = 0; j < modules.Count && !exists; j++)
                {
                    exists = ReferenceEquals(modules[j], host);
                }
                if (!exists || ReferenceEquals(host, part) || host.Host != null)
                {
                    error = "Invalid ship configuration.";
                    return false;
                }
                if (!IsFittablePart(part))
                {
                    error = "That part does not go into a slot.";
                    return false;
                }
                if (!ModuleSlots.Accepts(SlotKindOfHost(host), SlotKindOfPart(part)))
                {
                    error = "That part does not fit this kind of slot.";
                    return false;
                }
                used.TryGetValue(host, out int n);
                n++;
                used[host] = n;
                if (n > SlotsOf(host))
                {
                    error = "Not enough slots for the fitted parts.";
                    return false;
                }
            }
            return true;
        }

        /// <summary>Uninstall target: the module with the given prefab at the given position. For a fittable prefab a fitted part
        /// whose host sits at the hint position is preferred, else a loose one, else the first match.</summary>
        public static ShipModuleData PickUninstallTarget(IReadOnlyList<ShipModuleData> modules, string prefabName, float x, float y, float z,
                                                   float hintX, float hintY, float hintZ)
        {
            ShipModuleData firstMatch = null, looseMatch = null, fittedMatch = null;
            // Any hint at or below LooseUninstallHint + 1 (-9998) means no fitting context, so
            // tolerance in the sentinel doesn't matter.
            bool noHint = hintX <= LooseUninstallHint + 1f;
            bool fittable = IsFittablePartName(prefabName);
            for (int i = 0; i < modules.Count; i++)
            {
                ShipModuleData m = modules[i];
                // Positions match within 0.1 on each axis.
                if (m.PrefabName != prefabName || Math.Abs(m.PosX - x) >= 0.1f || Math.Abs(m.PosY - y) >= 0.1f || Math.Abs(m.PosZ - z) >= 0.1f)
                {
                    continue;
                }
                firstMatch ??= m;
                if (!fittable)
                {
                    break; // non-fittable: the first match is the only plausible one
                }
                if (m.Host == null)
                {
                    looseMatch ??= m;
                }
                else if (fittedMatch == null && !noHint
                    && Math.Abs(m.Host.PosX - hintX) < 0.1f && Math.Abs(m.Host.PosY - hintY) < 0.1f && Math.Abs(m.Host.PosZ - hintZ) < 0.1f)
                {
                    fittedMatch = m;
                }
            }
            if (!fittable)
            {
                return firstMatch;
            }
            return fittedMatch ?? looseMatch ?? firstMatch;
        }

        /// <summary>Builds the fittings metadata block: "~f:index>hostIndex;..." (empty when nothing is fitted).</summary>
        public static string BuildMeta(IReadOnlyList<ShipModuleData> modules)
        {
            if (modules == null || modules.Count == 0)
            {
                return string.Empty;
            }
            StringBuilder builder = null;
            for (int i = 0; i < modules.Count; i++)
            {
                ShipModuleData host = modules[i].Host;
                if (host == null)
                {
                    continue;
                }
                // Parts whose host can't be found in the list are left out of the block, so they
                // load back loose.
                int hostIndex = IndexOfHost(modules, i, host);
                if (hostIndex < 0)
                {
                    continue;
                }
                if (builder == null)
                {
                    builder = new StringBuilder(MetaPrefix);
                }
                else
                {
                    builder.Append(';');
                }
                builder.Append(i.ToString(System.Globalization.CultureInfo.InvariantCulture));
                builder.Append('>');
                builder.Append(hostIndex.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            return builder == null ? string.Empty : builder.ToString();
        }

        /// <summary>Builds the slot-layout metadata block: "~o:index=slot;..." for every fitted part with a slot index (empty when
        /// none).</summary>
        public static string BuildSlotMeta(IReadOnlyList<ShipModuleData> modules)
        {
            if (modules == null || modules.Count == 0)
            {
                return string.Empty;
            }
            StringBuilder builder = null;
            for (int i = 0; i < modules.Count; i++)
            {
                // Parts with no pinned index write nothing here, and on load they fall back to the
                // first free cell.
                if (modules[i].Host == null || modules[i].SlotIndex < 0)
                {
                    continue;
                }
                if (builder == null)
                {
                    builder = new StringBuilder(SlotMetaPrefix);
                }
                else
                {
                    builder.Append(';');
                }
                builder.Append(i.ToString(System.Globalization.CultureInfo.InvariantCulture));
                builder.Append('=');
                builder.Append(modules[i].SlotIndex.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            return builder == null ? string.Empty : builder.ToString();
        }

        /// <summary>Applies "~o:index=slot;..." metadata on top of the fittings already restored from "~f:" blocks.</summary>
        public static void TryApplySlotMeta(string payload, IReadOnlyList<ShipModuleData> modules)
        {
            if (string.IsNullOrEmpty(payload) || modules == null)
            {
                return;
            }
            // Malformed pairs are skipped without error; this block only adjusts cells, so losing
            // it is not fatal.
            string[] pairs = payload.Split(';');
            int i;
            for (i = 0; i < pairs.Length; i++)
            {
                string pair = pairs[i];
                int eq = pair.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }
                if (!int.TryParse(pair.Substring(0, eq), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int partIndex)
                    || !int.TryParse(pair.Substring(eq + 1), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int slotIndex))
                {
                    continue;
                }
                if (partIndex < 0 || partIndex >= modules.Count || slotIndex < 0 || slotIndex > MaxSlotIndex)
                {
                    continue;
                }
                // Sets only the index; the part's Host comes from the "~f:" block, so this must
                // run after TryApplyMeta.
                modules[partIndex].SlotIndex = slotIndex;
            }
        }

        /// <summary>The index of a host module in the list, preferring exact object references and falling back to matching by
        /// value (a deserialised copy of the same block). -1 when the host isn't in the list.</summary>
        private static int IndexOfHost(IReadOnlyList<ShipModuleData> modules, int partIndex, ShipModuleData host)
        {
            for (int i = 0; i < modules.Count; i++)
            {
                // The part can't be its own host.
                if (i != partIndex && ReferenceEquals(modules[i], host))
                {
                    return i;
                }
            }

            // Value fallback: unfitted module with the same prefab, size, and position and
            // rotation within 0.001 on each axis; the first such module in the list wins.
            for (int i = 0; i < modules.Count; i++)
            {
                ShipModuleData m = modules[i];
                if (i == partIndex || m.Host != null || !string.Equals(m.PrefabName, host.PrefabName, StringComparison.Ordinal)
                    || m.Size != host.Size || Math.Abs(m.PosX - host.PosX) >= 0.001f || Math.Abs(m.PosY - host.PosY) >= 0.001f
                    || Math.Abs(m.PosZ - host.PosZ) >= 0.001f || Math.Abs(m.RotX - host.RotX) >= 0.001f || Math.Abs(m.RotY - host.RotY) >= 0.001f
                    || Math.Abs(m.RotZ - host.RotZ) >= 0.001f)
                {
                    continue;
                }
                return i;
            }
            return -1;
        }

        /// <summary>Applies "~f:index>hostIndex;..." metadata to a module list. Returns false when the metadata is malformed.</summary>
        public static bool TryApplyMeta(string payload, IReadOnlyList<ShipModuleData> modules, out string error)
        {
            error = string.Empty;
            if (string.IsNullOrEmpty(payload) || modules == null)
            {
                return true;
            }
            bool ok = true;
            HashSet<int> seenParts = new HashSet<int>();
            string[] pairs = payload.Split(';');
            int i;
            for (i = 0; i < pairs.Length; i++)
            {
                string pair = pairs[i];
                int sep = pair.IndexOf('>');
                // A pair with no '>' or an empty part index marks the whole payload as malformed,
                // but the other pairs are still applied.
                if (sep <= 0)
                {
                    ok = false;
                    continue;
                }
                if (!int.TryParse(pair.Substring(0, sep), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int partIndex)
                    || !int.TryParse(pair.Substring(sep + 1), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int hostIndex)
                    || partIndex < 0 || partIndex >= modules.Count || hostIndex < 0 || hostIndex >= modules.Count || partIndex == hostIndex
                    || !seenParts.Add(partIndex))
                {
                    ok = false;
                    continue;
                }
                // Sets only the host link; capacity and slot kind are not checked here, which is
                // what Reconcile and TryValidate do.
                modules[partIndex].Host = modules[hostIndex];
            }
            if (!ok)
            {
                error = "Some fittings could not be read.";
            }
            return ok;
        }
    }
}
