namespace VelteDor.Shared.Gameplay
{
    /// <summary>Which part kinds a host's slot takes.</summary>
    public static class ModuleSlots
    {
        public const string General = "General";

        /// <summary>A slot takes a part of its own kind; a General slot takes any part.</summary>
        public static bool Accepts(string slotKind, string partKind)
        {
            string slot = NormalizeKind(slotKind);
            return slot == General || string.Equals(slot, NormalizeKind(partKind), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The canonical kind name: trimmed, first letter upper-case ("engine" gives "Engine").</summary>
        public static string NormalizeKind(string kind)
        {
            string k = (kind ?? string.Empty).Trim();
            return k.Length == 0 ? k : char.ToUpperInvariant(k[0]) + k.Substring(1).ToLowerInvariant();
        }
    }
}
