/*
 * Builds and reads keys for loot crates tied to a delivery platform: the platform key plus '#' and
 * a number for a crate on the platform, or '~' and a number for a carried crate, and picks the
 * lowest free crate number.
 */
using System.Collections.Generic;

namespace VelteDor.Shared.World
{
    public static class CityPlatforms
    {
        public const string PlatformName = "Delivery Platform";
        public const string CrateDevice = "Loot Crate";
        public const float LootReachM = 500f;
        public const double OthersWaitSeconds = 600.0;
        public const string LootPreset = "loot_fetch";
        public const string LootPlace = "Loot";
        public const char CrateMark = '#';
        public const char CarriedMark = '~';

        public static string CrateKey(string platformKey, int number)
        {
            return platformKey + CrateMark + number.ToString();
        }

        public static string CarriedKey(string platformKey, int number)
        {
            return platformKey + CarriedMark + number.ToString();
        }

        public static bool IsCrateKey(string key)
        {
            string platformKey;
            int number;
            bool carried;
            return TryParse(key, out platformKey, out number, out carried);
        }

        /// <summary>
        /// Requires an '@' after the first character, a mark after that '@' that is not the last
        /// character, and an integer of at least 1 after the last mark; anything else returns false
        /// with empty outputs. A key ending in '~2' gives number 2 with carried true.
        /// </summary>
        public static bool TryParse(string key, out string platformKey, out int number, out bool carried)
        {
            platformKey = string.Empty;
            number = 0;
            carried = false;
            string safe = key ?? string.Empty;
            int at = safe.IndexOf('@');
            if (at <= 0)
            {
                return false;
            }
            int mark = safe.LastIndexOfAny(new[] { CrateMark, CarriedMark });
            if (mark <= at || mark == safe.Length - 1)
            {
                return false;
            }
            if (!int.TryParse(safe.Substring(mark + 1), out number) || number < 1)
            {
                return false;
            }
            platformKey = safe.Substring(0, mark);
            carried = safe[mark] == CarriedMark;
            return true;
        }

        /// <summary>
        /// Returns the lowest number from 1 to crates that is not in taken, or 0 when all are
        /// taken: taken {1, 2} with 3 crates gives 3.
        /// </summary>
        public static int NextFreeNumber(ICollection<int> taken, int crates)
        {
            for (int number = 1; number <= crates; number++)
            {
                if (!taken.Contains(number))
                {
                    return number;
                }
            }
            return 0;
        }
    }
}
