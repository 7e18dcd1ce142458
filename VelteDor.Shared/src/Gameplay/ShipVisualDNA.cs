/*
 * Encodes a ship as one '|'-separated string. Module segments hold "name,x,y,z,rx,ry,rz" plus
 * optional size and colour fields. Meta segments start with '~': ~n: carries a backslash-escaped
 * ship name, and ~f: and ~o: carry fitting and slot data that ShipFitting applies after modules
 * are parsed. DecodeModules and Encode are the core pair, and most other methods decode, inspect
 * or change the list, then re-encode it. NormalizeStoredDna chains the default fallback,
 * RepairFittings and TryValidateDnaString, whose output is always freshly encoded. The slot-index
 * helpers treat a module's position in the decoded list as its slot number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using VelteDor.Shared.Items;

namespace VelteDor.Shared.Gameplay
{
    public static class ShipVisualDNA
    {
        /// <summary>
        /// Name segments are rejoined by SplitSegments, because an escaped name may contain '|'.
        /// </summary>
        public const string ShipNameMetaPrefix = "~n:";
        /// <summary>Legacy DNA only carried slot scale (~s:), now retired.</summary>
        private const string RetiredScalePrefix = "~s:";
        /// <summary>
        /// Both limits are enforced only in TryValidateDnaString; the module limit applies to
        /// parsed modules.
        /// </summary>
        public const int MaxDnaLength = 16384;
        public const int MaxModuleCount = 256;
        /// <summary>
        /// Bootstrap hull — standard-sized Shuttle One. Player parts build on top of it.
        /// </summary>
        public const string DefaultPlayerStartingDna =
            "~n:Flamingo|Shuttle One,0,0,0,0,0,0|Landing Gear,3.259629E-08,-0.5444396,-6.519255E-09,0,0,0|Kestrel Engine,7.693574E-09,-0.1,-0.9553498,0,0,0|Micro Arc Ionizer,0,0,0,0,0,0|Constriction Stator Ring,0,0,0,0,0,0|Basic Heat Control Unit,0,0,0,0,0,0|Basic Energy Reactor,0,0,0,0,0,0|Basic Blaster,0,-0.5,1.6,0,0,180|Kestrel Storage Box,-1.670179E-08,0.1429686,0.3614956,0,0,0|Basic Miner,-2.675114E-09,0.560995,0.8242548,0,0,0|Kestrel Phoenix Wing,-1.65,-0.4,-1,0,0,0|Kestrel Phoenix Wing,1.65,-0.4,-1,0,0,180|~f:3>2;4>2|~o:3=1;4=0";
        /// <summary>Hull module name sentinel — Shuttle One.</summary>
        public const string DefaultHullModuleName = "Shuttle One";
        /// <summary>@deprecated Use DefaultHullModuleName.</summary>
        [Obsolete("Use DefaultHullModuleName")]
        public const string DefaultHullStatsKey = DefaultHullModuleName;

        /// <summary>
        /// A null, empty or whitespace-only value falls back to the bootstrap hull DNA.
        /// </summary>
        public static string ResolveStartingDna(string dna)
        {
            return string.IsNullOrWhiteSpace(dna) ? DefaultPlayerStartingDna : dna;
        }

        public static List<ShipModuleData> DecodeModules(string dna)
        {
            var modules = new List<ShipModuleData>();
            if (string.IsNullOrEmpty(dna)) return modules;

            // SplitSegments is used instead of a plain Split, so a name containing an escaped '|'
            // stays one segment.
            var parts = SplitSegments(dna);
            var jsonDataDetected = false;
            string fittingMeta = null;
            string slotMeta = null;

            for (int i = 0; i < parts.Length; i++)
            {
                var part = parts[i];
                if (string.IsNullOrEmpty(part)) continue;
                if (part.StartsWith("~f:", StringComparison.Ordinal))
                {
                    fittingMeta = part.Substring("~f:".Length);
                    continue;
                }
                if (part.StartsWith("~o:", StringComparison.Ordinal))
                {
                    slotMeta = part.Substring("~o:".Length);
                    continue;
                }
                // Name, retired scale and ~g: segments are skipped here and are not kept in the
                // result.
                if (part.StartsWith(ShipNameMetaPrefix, StringComparison.Ordinal)) continue;
                if (part.StartsWith(RetiredScalePrefix, StringComparison.Ordinal)) continue;
                if (part.StartsWith("~g:", StringComparison.Ordinal)) continue;

                var data = part.Split(',');
                // Segments with fewer than seven comma fields are not modules. Modules that fail
                // to parse are dropped without error.
                if (data.Length >= 7)
                {
                    if (TryParseModule(data, out var mod))
                        modules.Add(mod);
                }
                else if (!jsonDataDetected && !part.Contains(","))
                {
                    jsonDataDetected = true;
                }
            }

            // Slot meta and pinning are applied only when a ~f: segment exists, so an ~o: segment
            // on its own has no effect.
            if (fittingMeta != null)
            {
                ShipFitting.TryApplyMeta(fittingMeta, modules, out _);
                ShipFitting.TryApplySlotMeta(slotMeta, modules);
                ShipFitting.PinAll(modules);
            }

            return modules;
        }

        public static (string shipName, List<ShipModuleData> modules) Decode(string dna)
        {
            // The name element is always empty here; GetShipName reads the ~n: segment.
            return (string.Empty, DecodeModules(dna));
        }

        public static string Encode(List<ShipModuleData> modules)
        {
            return Encode(modules, null);
        }

        public static string Encode(List<ShipModuleData> modules, string shipName)
        {
            var sb = new System.Text.StringBuilder();
            // A name that fails normalization is left out without error, and the modules are still
            // encoded.
            if (!string.IsNullOrEmpty(shipName) && ShipNameRules.TryNormalize(shipName, out var normalized) && !string.IsNullOrEmpty(normalized))
            {
                sb.Append('|');
                sb.Append(ShipNameMetaPrefix);
                sb.Append(EscapeShipName(normalized));
            }
            if (modules != null)
            {
                for (int i = 0; i < modules.Count; i++)
                {
                    var m = modules[i];
                    sb.Append('|');
                    AppendModuleSegment(sb, m);
                }
                // Slot meta is written only when fitting meta is non-empty, which matches
                // DecodeModules applying ~o: only alongside ~f:.
                var fittingMeta = ShipFitting.BuildMeta(modules);
                if (fittingMeta.Length > 0)
                {
                    sb.Append('|');
                    sb.Append(fittingMeta);
                    var slotMeta = ShipFitting.BuildSlotMeta(modules);
                    if (slotMeta.Length > 0)
                    {
                        sb.Append('|');
                        sb.Append(slotMeta);
                    }
                }
            }
            // Every segment is written with a leading '|', so trimming yields e.g.
            // "~n:Kite|Shuttle One,0,0,0,0,0,0".
            return sb.ToString().TrimStart('|');
        }

        private static void AppendModuleSegment(System.Text.StringBuilder sb, ShipModuleData m)
        {
            sb.Append(m.PrefabName);
            sb.Append(',');
            // Invariant culture keeps '.' as the decimal mark, which TryParseModule expects when
            // it reads the value back.
            sb.Append(m.PosX.ToString(CultureInfo.InvariantCulture)); sb.Append(',');
            sb.Append(m.PosY.ToString(CultureInfo.InvariantCulture)); sb.Append(',');
            sb.Append(m.PosZ.ToString(CultureInfo.InvariantCulture)); sb.Append(',');
            sb.Append(m.RotX.ToString(CultureInfo.InvariantCulture)); sb.Append(',');
            sb.Append(m.RotY.ToString(CultureInfo.InvariantCulture)); sb.Append(',');
            sb.Append(m.RotZ.ToString(CultureInfo.InvariantCulture));
            // A size of zero or less is written as 1.
            var size = m.Size <= 0 ? 1 : m.Size;
            var hasColor = ModuleColorCodec.IsSet(m.ColorPrimary) ||
                           ModuleColorCodec.IsSet(m.ColorSecondary) ||
                           ModuleColorCodec.IsSet(m.ColorAccent);
            // The seven-field form is kept when size is 1 and none of the first three colours is
            // set.
            if (size == 1 && !hasColor) return; // legacy compact module
            sb.Append(',');
            sb.Append(size);
            // Fields are positional: each colour is written only while all earlier colours are
            // set, so the first unset colour ends the segment. Example: primary set, secondary
            // unset, accent set writes size and primary only.
            if (!ModuleColorCodec.IsSet(m.ColorPrimary)) return;
            sb.Append(',');
            sb.Append(ModuleColorCodec.ToHex(m.ColorPrimary));
            if (!ModuleColorCodec.IsSet(m.ColorSecondary)) return;
            sb.Append(',');
            sb.Append(ModuleColorCodec.ToHex(m.ColorSecondary));
            if (!ModuleColorCodec.IsSet(m.ColorAccent)) return;
            sb.Append(',');
            sb.Append(ModuleColorCodec.ToHex(m.ColorAccent));
            if (!ModuleColorCodec.IsSet(m.ColorFourth)) return;
            sb.Append(',');
            sb.Append(ModuleColorCodec.ToHex(m.ColorFourth));
            if (!ModuleColorCodec.IsSet(m.ColorFifth)) return;
            sb.Append(',');
            sb.Append(ModuleColorCodec.ToHex(m.ColorFifth));
        }

        /// <summary>
        /// Decodes and re-encodes with the name kept, so unparseable module segments and ~s: or ~g:
        /// segments are dropped, and fitting meta is rebuilt.
        /// </summary>
        public static string StripModules(string dna)
        {
            var shipName = GetShipName(dna);
            return Encode(DecodeModules(dna), shipName);
        }

        public static string BuildNewNamedShipDna(string shipName)
        {
            // The result has no module segments: only the ~n: segment, or an empty name part when
            // the name fails normalization.
            return Encode(new List<ShipModuleData>(), shipName);
        }

        /// <summary>Reads the player-assigned ship name from DNA, if any.</summary>
        public static string GetShipName(string dna)
        {
            if (string.IsNullOrEmpty(dna)) return string.Empty;
            var parts = SplitSegments(dna);
            for (int i = 0; i < parts.Length; i++)
            {
                // Only the first ~n: segment counts. A bad escape or a failed normalization
                // returns empty rather than searching further.
                if (!parts[i].StartsWith(ShipNameMetaPrefix, StringComparison.Ordinal)) continue;
                var escaped = parts[i].Substring(ShipNameMetaPrefix.Length);
                if (!TryUnescapeShipName(escaped, out var name)) return string.Empty;
                if (!ShipNameRules.TryNormalize(name, out var normalized)) return string.Empty;
                return normalized;
            }
            return string.Empty;
        }

        /// <summary>Best user-facing name for inventory / UI (first named module if unnamed).</summary>
        public static string GetDisplayName(string dna)
        {
            // Fallback order is the custom name, then the first module with a non-blank prefab
            // name, then a fixed label.
            var custom = GetShipName(dna);
            if (!string.IsNullOrEmpty(custom)) return custom;
            var modules = DecodeModules(dna);
            for (int i = 0; i < modules.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(modules[i].PrefabName)) continue;
                return modules[i].PrefabName;
            }
            return "Unnamed Ship";
        }

        public static bool HasHullModule(IReadOnlyList<ShipModuleData> modules)
        {
            if (modules == null) return false;
            for (int i = 0; i < modules.Count; i++)
            {
                // The match is exact and ordinal, so case or spacing differences do not count as
                // the hull.
                if (string.Equals(modules[i].PrefabName, DefaultHullModuleName, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        public static string NormalizeStoredDna(string dna)
        {
            // A stored value that is only the bare hull name is treated as the starting ship.
            if (string.IsNullOrWhiteSpace(dna) || string.Equals(dna.Trim(), "Shuttle One", StringComparison.Ordinal))
                return DefaultPlayerStartingDna;
            // Repair runs before validation. If validation then fails, the repaired string is
            // returned, not the input.
            dna = RepairFittings(dna);
            if (TryValidateDnaString(dna, out var normalized, out var _))
                return normalized;
            return dna;
        }

        /// <summary>
        /// Self-heal pass: reconcile and auto-fit the modules, and re-encode if
        /// anything changed (or if the ship lacks the ~o: meta and needs it
        /// written). Safe to call on already-fitted DNA (no-op).
        /// </summary>
        public static string RepairFittings(string dna)
        {
            if (string.IsNullOrWhiteSpace(dna)) return dna ?? string.Empty;
            var modules = DecodeModules(dna);
            // Both passes return change counts, and a non-zero sum triggers re-encoding.
            var changed = ShipFitting.Reconcile(modules) + ShipFitting.AutoFit(modules);
            // Forces one re-encode when no "|~o:" text is present but slot meta would be produced,
            // so the ~o: segment gets written.
            if (changed == 0 && !dna.Contains("|~o:")
                && ShipFitting.BuildSlotMeta(modules).Length > 0)
                changed++;
            return changed == 0 ? dna : Encode(modules, GetShipName(dna));
        }

        public static ShipModuleData CreateDefaultHullModule()
        {
            return new ShipModuleData
            {
                PrefabName = DefaultHullModuleName,
                PosX = 0,
                PosY = 0,
                PosZ = 0,
                RotX = 0,
                RotY = 0,
                RotZ = 0
            };
        }

        public static bool TryValidateDnaString(string dna, out string normalizedDna, out string error)
        {
            normalizedDna = string.Empty;
            error = string.Empty;
            if (string.IsNullOrWhiteSpace(dna))
            {
                error = "Invalid ship configuration.";
                return false;
            }
            // Control characters and over-long strings are rejected before any decoding work.
            if (dna.Length > MaxDnaLength || dna.IndexOf('\0') >= 0 || dna.IndexOf('\r') >= 0 || dna.IndexOf('\n') >= 0)
            {
                error = "Invalid ship configuration.";
                return false;
            }

            var modules = DecodeModules(dna);
            var shipName = GetShipName(dna);
            // An empty name is passed to the name rules too, so their result decides whether
            // unnamed ships pass.
            if (!ShipNameRules.TryNormalize(shipName, out var normalizedShipName, out error))
                return false;

            if (modules.Count > MaxModuleCount)
            {
                error = "Too many ship modules.";
                return false;
            }
            for (int i = 0; i < modules.Count; i++)
            {
                var m = modules[i];
                // Names containing '|' or ',' are rejected because they would break segment or
                // field splitting on re-encode.
                if (m == null || string.IsNullOrWhiteSpace(m.PrefabName) || m.PrefabName.Length > 128 ||
                    m.PrefabName.IndexOf('|') >= 0 || m.PrefabName.IndexOf(',') >= 0)
                {
                    error = "Invalid ship module.";
                    return false;
                }
                if (!ModuleVisualSizeUtility.TryNormalize(m.Size, out var size))
                {
                    error = "Invalid module size.";
                    return false;
                }
                if (!ModuleColorCodec.TryValidateColorChain(
                        m.ColorPrimary, m.ColorSecondary, m.ColorAccent, m.ColorFourth, m.ColorFifth,
                        out error))
                    return false;
            }
            if (!ShipModuleSubtypeRules.TryValidateShipModules(modules, out error))
                return false;
            if (!ShipFitting.TryValidate(modules, out error))
                return false;

            // AutoFit changes the list before encoding, so the normalized DNA can differ from the
            // input even when it is valid.
            ShipFitting.AutoFit(modules);
            normalizedDna = Encode(modules, normalizedShipName);
            return true;
        }

        private static bool TryParseModule(string[] data, out ShipModuleData mod)
        {
            mod = new ShipModuleData();
            try
            {
                // Old module names are mapped to current ones before anything else is read.
                mod.PrefabName = ItemDatabase.ResolveLegacyModuleName(data[0]);
                // A float.Parse failure or a missing field throws and is caught below, which turns
                // it into a false return.
                mod.PosX = float.Parse(data[1], CultureInfo.InvariantCulture);
                mod.PosY = float.Parse(data[2], CultureInfo.InvariantCulture);
                mod.PosZ = float.Parse(data[3], CultureInfo.InvariantCulture);
                mod.RotX = float.Parse(data[4], CultureInfo.InvariantCulture);
                mod.RotY = float.Parse(data[5], CultureInfo.InvariantCulture);
                mod.RotZ = float.Parse(data[6], CultureInfo.InvariantCulture);
                // An eighth field must be an integer size that passes normalization. Fields beyond
                // the thirteenth are ignored.
                if (data.Length > 7)
                {
                    if (!int.TryParse(data[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out var size) ||
                        !ModuleVisualSizeUtility.TryNormalize(size, out size))
                    {
                        // Every failure path resets mod to a fresh object, so callers never see a
                        // partly filled module.
                        mod = new ShipModuleData();
                        return false;
                    }
                    mod.Size = size;
                    if (data.Length > 8)
                    {
                        if (!ModuleColorCodec.TryParseHex(data[8], out var c))
                        {
                            mod = new ShipModuleData();
                            return false;
                        }
                        mod.ColorPrimary = c;
                    }
                    if (data.Length > 9)
                    {
                        if (!ModuleColorCodec.TryParseHex(data[9], out var c))
                        {
                            mod = new ShipModuleData();
                            return false;
                        }
                        mod.ColorSecondary = c;
                    }
                    if (data.Length > 10)
                    {
                        if (!ModuleColorCodec.TryParseHex(data[10], out var c))
                        {
                            mod = new ShipModuleData();
                            return false;
                        }
                        mod.ColorAccent = c;
                    }
                    if (data.Length > 11)
                    {
                        if (!ModuleColorCodec.TryParseHex(data[11], out var c))
                        {
                            mod = new ShipModuleData();
                            return false;
                        }
                        mod.ColorFourth = c;
                    }
                    if (data.Length > 12)
                    {
                        if (!ModuleColorCodec.TryParseHex(data[12], out var c))
                        {
                            mod = new ShipModuleData();
                            return false;
                        }
                        mod.ColorFifth = c;
                    }
                }
                return true;
            }
            catch
            {
                mod = new ShipModuleData();
                return false;
            }
        }

        private static string EscapeShipName(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            var sb = new System.Text.StringBuilder(name.Length + 4);
            for (int i = 0; i < name.Length; i++)
            {
                var c = name[i];
                // Only '\' and '|' are escaped, so "A|B" becomes "A\|B" and can later be split and
                // unescaped.
                if (c == '\\' || c == '|')
                    sb.Append('\\');
                sb.Append(c);
            }
            return sb.ToString();
        }

        private static string[] SplitSegments(string dna)
        {
            var parts = dna.Split('|');
            var result = new List<string>(parts.Length);
            for (int i = 0; i < parts.Length; i++)
            {
                var part = parts[i];
                if (part.StartsWith(ShipNameMetaPrefix, StringComparison.Ordinal))
                {
                    // A name segment ending in an odd run of backslashes ended at an escaped '|',
                    // so the next piece is joined back on. "~n:A\" plus "B" becomes "~n:A\|B".
                    // With two backslashes the run is even, so the pipe was a real separator.
                    while (i + 1 < parts.Length)
                    {
                        int slashes = 0;
                        // The count stops at the prefix, so prefix characters never count as
                        // backslashes.
                        for (int j = part.Length - 1; j >= ShipNameMetaPrefix.Length && part[j] == '\\'; j--)
                            slashes++;
                        if (slashes % 2 == 0) break;
                        part += "|" + parts[++i];
                    }
                }
                result.Add(part);
            }
            return result.ToArray();
        }

        private static bool TryUnescapeShipName(string escaped, out string name)
        {
            name = string.Empty;
            if (string.IsNullOrEmpty(escaped)) return true;
            var sb = new System.Text.StringBuilder(escaped.Length);
            for (int i = 0; i < escaped.Length; i++)
            {
                var c = escaped[i];
                // A backslash takes the next character literally. A lone backslash at the end is
                // invalid and returns false.
                if (c == '\\')
                {
                    if (i + 1 >= escaped.Length) return false;
                    sb.Append(escaped[++i]);
                    continue;
                }
                sb.Append(c);
            }
            name = sb.ToString();
            return true;
        }

        /// <summary>
        /// Checks that every slot index points to <paramref name="moduleName"/> in the
        /// current ship DNA (before the module is torn out).
        /// </summary>
        public static bool TryValidateModuleIndices(string dna, string moduleName, IReadOnlyList<int> indices)
        {
            // An empty or null index list fails instead of passing vacuously.
            if (indices == null || indices.Count == 0 || string.IsNullOrWhiteSpace(moduleName))
                return false;

            var modules = DecodeModules(dna);
            if (modules.Count == 0)
                return false;

            var want = moduleName.Trim();
            // Each index must be in range and name the trimmed module exactly. Repeated indices
            // are allowed.
            foreach (var idx in indices)
            {
                if (idx < 0 || idx >= modules.Count)
                    return false;
                if (!string.Equals(modules[idx].PrefabName, want, StringComparison.Ordinal))
                    return false;
            }
            return true;
        }

        public static int CountInstalledModules(string dna, string moduleName)
        {
            // Blank names count zero; otherwise matches are exact and ordinal after trimming the
            // query only.
            if (string.IsNullOrWhiteSpace(moduleName))
                return 0;
            var want = moduleName.Trim();
            var modules = DecodeModules(dna);
            int n = 0;
            foreach (var m in modules)
            {
                if (string.Equals(m.PrefabName, want, StringComparison.Ordinal))
                    n++;
            }

            return n;
        }

        /// <summary>
        /// Prefers the slots listed in <paramref name="preferred"/> that hold the module;
        /// otherwise uses the first matching slot.
        /// </summary>
        public static List<byte> ResolveModuleSlotIndices(string dna, string moduleName, IReadOnlyList<byte> preferred = null)
        {
            var empty = new List<byte>();
            if (string.IsNullOrWhiteSpace(moduleName)) return empty;
            var modules = DecodeModules(dna);
            if (modules.Count == 0) return empty;
            var want = moduleName.Trim();
            var all = new List<byte>();
            for (int i = 0; i < modules.Count; i++)
            {
                // A byte is enough for validated ships, because MaxModuleCount of 256 limits slot
                // numbers to 0–255.
                if (string.Equals(modules[i].PrefabName, want, StringComparison.Ordinal))
                    all.Add((byte)i);
            }

            if (all.Count == 0) return empty;
            // Preferred slots keep their order and any duplicates, and those not holding the
            // module are dropped. With matches at {2,5}, preferred {5,7} gives {5}, while
            // preferred {7} falls back to {2}.
            if (preferred != null && preferred.Count > 0)
            {
                var matched = new List<byte>();
                for (int p = 0; p < preferred.Count; p++)
                {
                    var idx = preferred[p];
                    if (all.Contains(idx)) matched.Add(idx);
                }

                if (matched.Count > 0) return matched;
            }

            return new List<byte> { all[0] };
        }

        /// <summary>True when every index still matches <paramref name="moduleName"/> in current DNA.</summary>
        public static bool ModuleSlotIndicesValid(string dna, string moduleName, IReadOnlyList<byte> indices)
        {
            if (indices == null || indices.Count == 0 || string.IsNullOrWhiteSpace(moduleName)) return false;
            // Widens bytes to ints so the same checks in TryValidateModuleIndices apply.
            var ints = new List<int>(indices.Count);
            for (int i = 0; i < indices.Count; i++)
                ints.Add(indices[i]);
            return TryValidateModuleIndices(dna, moduleName, ints);
        }
    }
}
