using System;
using System.Collections.Generic;
using System.Linq;
using VelteDor.Shared.Items;

namespace VelteDor.Shared.Gameplay
{
    /// <summary>
    /// Ghost modules: parts carried in a ship's DNA as "~g:"-prefixed entries, kept apart from the real engine DNA.
    /// </summary>
    public static class ShipGhosts
    {
        /// <summary>
        /// Ghost entries live in the same '|'-separated DNA, each prefixed with this marker.
        /// </summary>
        public const string MetaPrefix = "~g:";

        /// <summary>Encodes ghost modules as their own DNA (module entries only, without any '~' meta entries). Empty when
        /// there are none.</summary>
        public static string Write(IReadOnlyList<ShipModuleData> modules)
        {
            if (modules == null || modules.Count == 0)
            {
                return string.Empty;
            }
            List<ShipModuleData> list = modules.ToList();
            string dna = ShipVisualDNA.Encode(list);
            // Meta entries ("~f:", "~o:" and similar) are dropped, so ghosts keep no fittings or
            // slot layout.
            return string.Join("|", dna.Split('|').Where(part => part.Length > 0 && part[0] != '~'));
        }

        /// <summary>Decodes a ghost DNA payload into module abstractions (empty when there is none).</summary>
        public static List<ShipModuleData> Read(string ghostDna)
        {
            if (string.IsNullOrEmpty(ghostDna))
            {
                return new List<ShipModuleData>();
            }
            return ShipVisualDNA.DecodeModules(ghostDna);
        }

        /// <summary>Strips the ghost entries from a DNA string and returns the real engine DNA only.</summary>
        public static string Strip(string dna)
        {
            if (string.IsNullOrEmpty(dna))
            {
                return string.Empty;
            }
            // Removes only ghost entries; other '~' meta entries of the real DNA stay.
            return string.Join("|", dna.Split('|').Where(part => !part.StartsWith(MetaPrefix, StringComparison.Ordinal)));
        }

        /// <summary>Appends ghost modules to real engine DNA; with no ghosts the DNA comes back unchanged.</summary>
        public static string Combine(string dna, string ghostDna)
        {
            // Strip first so combining twice doesn't duplicate ghosts.
            string clean = Strip(dna);
            if (string.IsNullOrEmpty(ghostDna))
            {
                return clean;
            }
            // Each ghost entry becomes "|~g:entry"; empty entries are skipped so no bare "~g:"
            // appears.
            return clean + string.Concat(ghostDna.Split('|').Where(part => part.Length > 0).Select(part => "|" + MetaPrefix + part));
        }

        /// <summary>Decodes the ghost modules carried by a combined DNA string.</summary>
        public static List<ShipModuleData> FromCombined(string dna)
        {
            if (string.IsNullOrEmpty(dna) || dna.IndexOf(MetaPrefix, StringComparison.Ordinal) < 0)
            {
                return new List<ShipModuleData>();
            }
            // The prefix is removed from each entry and the rest is joined back into plain DNA for
            // decoding.
            return Read(string.Join("|", dna.Split('|')
                .Where(part => part.StartsWith(MetaPrefix, StringComparison.Ordinal)).Select(part => part.Substring(MetaPrefix.Length))));
        }
    }
}
