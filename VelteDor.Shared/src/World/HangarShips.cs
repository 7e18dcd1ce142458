/*
 * Helpers for the ship storage device: keys of storage devices in a layout string, a
 * city-and-device reference, a text form of a ship pose, and the squared distance between two
 * device keys read from the position after '@'.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace VelteDor.Shared.World
{
    public static class HangarShips
    {
        public const string DeviceName = "Ship Storage";
        public const string AboardPrefix = "aboard:";
        public const float ExitForwardM = -18f;
        public const float ExitHeightM = 3f;

        public static string Ref(int cityId, string deviceKey)
        {
            return cityId.ToString() + "|" + deviceKey;
        }

        /// <summary>
        /// Joins three whole coordinates, three offsets and four quaternion components with ';';
        /// floats use the round-trip "R" format and invariant culture so they read back exactly.
        /// </summary>
        public static string WritePose(
            long cx, long cy, long cz,
            float ox, float oy, float oz,
            float qx, float qy, float qz, float qw)
        {
            var inv = CultureInfo.InvariantCulture;
            return string.Join(";", new[]
            {
                cx.ToString(inv), cy.ToString(inv), cz.ToString(inv),
                ox.ToString("R", inv), oy.ToString("R", inv), oz.ToString("R", inv),
                qx.ToString("R", inv), qy.ToString("R", inv), qz.ToString("R", inv), qw.ToString("R", inv),
            });
        }

        public static List<string> KeysIn(string dna)
        {
            return CityTurrets.KeysOfDeviceInDna(dna ?? string.Empty, DeviceName);
        }

        /// <summary>
        /// Squared distance between the positions in two keys; float.MaxValue when either key
        /// cannot be read, so such a pair compares as farthest.
        /// </summary>
        public static float DistanceSquared(string a, string b)
        {
            float[] pa = PositionOf(a);
            float[] pb = PositionOf(b);
            if (pa == null || pb == null)
            {
                return float.MaxValue;
            }
            float dx = pa[0] - pb[0];
            float dy = pa[1] - pb[1];
            float dz = pa[2] - pb[2];
            return dx * dx + dy * dy + dz * dz;
        }

        /// <summary>
        /// Parses the first three comma-separated floats after the first '@'; with no '@', IndexOf
        /// gives -1 and the whole key is parsed. Returns null when there are fewer than three parts
        /// or any of the first three fails to parse.
        /// </summary>
        static float[] PositionOf(string key)
        {
            string at = key ?? string.Empty;
            var parts = at.Substring(at.IndexOf('@') + 1).Split(',');
            var position = new float[3];
            for (int i = 0; i < 3; i++)
            {
                if (parts.Length < 3 || !float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out position[i]))
                {
                    return null;
                }
            }
            return position;
        }
    }
}
