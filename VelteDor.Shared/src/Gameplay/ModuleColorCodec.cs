using System.Globalization;

namespace VelteDor.Shared.Gameplay
{
    /// <summary>Module colours: an int RGB value 0x000000 to 0xFFFFFF, −1 (any negative) meaning unset; written as 6 hex digits.</summary>
    public static class ModuleColorCodec
    {
        public const int Unset = -1;
        private const int MaxRgb = 0xFFFFFF;

        public static bool IsSet(int color) => color >= 0;

        public static string ToHex(int color) => (color & MaxRgb).ToString("X6", CultureInfo.InvariantCulture);

        /// <summary>Reads 6 hex digits, with or without a leading '#'.</summary>
        public static bool TryParseHex(string text, out int color)
        {
            color = Unset;
            string t = (text ?? string.Empty).Trim().TrimStart('#');
            if (t.Length != 6) return false;
            return int.TryParse(t, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out color);
        }

        /// <summary>Each colour is unset or RGB, and no set colour follows an unset one (the DNA chain stops at the first unset).</summary>
        public static bool TryValidateColorChain(int primary, int secondary, int accent, int fourth, int fifth, out string error)
        {
            int[] chain = { primary, secondary, accent, fourth, fifth };
            bool unsetSeen = false;
            foreach (int c in chain)
            {
                if (c > MaxRgb)
                {
                    error = "Invalid module colour.";
                    return false;
                }
                if (!IsSet(c)) { unsetSeen = true; continue; }
                if (unsetSeen)
                {
                    error = "A module colour follows an unset one.";
                    return false;
                }
            }
            error = string.Empty;
            return true;
        }
    }
}
