using System;
using System.Globalization;
using System.IO;

namespace VelteDor.Server.Services
{
    /// <summary>
    /// Remembers the sector seed this server should start with after a restart, so the
    /// universe keeps the same layout instead of rolling a new one every time. A plain
    /// text file beside the server's other state, because there is exactly one value
    /// worth persisting here and a database table for one integer would be heavier than
    /// the problem.
    /// </summary>
    public static class SeedPersistence
    {
        private const string FileName = "current-seed.txt";

        private static string GetPath()
        {
            // Beside the server's other state, not inside wwwroot.
            return Path.Combine(AppContext.BaseDirectory, "..", FileName);
        }

        public static void Save(int sectorSeed)
        {
            try
            {
                // Written in invariant culture so the text reads back identically whatever the
                // host locale.
                File.WriteAllText(GetPath(), sectorSeed.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                // A failed save is logged and swallowed; the server keeps running with its seed
                // unsaved.
                Console.WriteLine("[SeedPersistence] Could not save seed to " + GetPath() + ": " + ex.Message);
            }
        }

        public static bool TryLoad(out int sectorSeed)
        {
            sectorSeed = 0;
            try
            {
                string path = GetPath();
                if (!File.Exists(path))
                {
                    return false;
                }

                string text = File.ReadAllText(path).Trim();
                // False on missing, unreadable or non-integer content, with the seed left at 0 in
                // each case.
                return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out sectorSeed);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[SeedPersistence] Could not load seed from " + GetPath() + ": " + ex.Message);
                return false;
            }
        }
    }
}
