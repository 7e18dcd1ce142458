/*
 * Finds the docking devices used for parking in a city's layout string and reads back one device's
 * position and rotation by key. Keys are a device name, '@', then position text, and DeviceOf
 * takes the part before '@'. TryFind limits the lookup to the two parking device names, while
 * TryFindDevice accepts any device.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace VelteDor.Shared.World
{
    public static class CityExpositors
    {
        public const string DeviceName = "Docking Platform";
        public const float RepairDockHeightM = 1.35f;
        public const double StationShipStaySeconds = 300.0;
        public const float StationLogoutOffsetM = 25f;
        public const float DockHeightM = 1.68f;
        public const float ParkReachM = 4f;
        public const float SwapLiftM = 25f;

        public static bool IsParkingDevice(string name)
        {
            return string.Equals(name, DeviceName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "Service Dock", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Keys of both parking device types, docking platforms first; a null layout reads as
        /// empty.
        /// </summary>
        public static List<string> ParkingKeysIn(string dna)
        {
            var keys = CityTurrets.KeysOfDeviceInDna(dna ?? string.Empty, DeviceName);
            keys.AddRange(CityTurrets.KeysOfDeviceInDna(dna ?? string.Empty, "Service Dock"));
            return keys;
        }

        /// <summary>
        /// Text before the first '@', or empty when the key has none.
        /// </summary>
        public static string DeviceOf(string key)
        {
            string safe = key ?? string.Empty;
            int at = safe.IndexOf('@');
            return at >= 0 ? safe.Substring(0, at) : string.Empty;
        }

        public static bool TryFind(string dna, string key, out float x, out float y, out float z,
            out float rx, out float ry, out float rz)
        {
            // Outputs are zeroed first so they hold 0 whenever false is returned.
            x = y = z = rx = ry = rz = 0f;
            return IsParkingDevice(DeviceOf(key)) && TryFindDevice(dna, key, out x, out y, out z, out rx, out ry, out rz);
        }

        /// <summary>
        /// Scans '|'-separated entries of name,x,y,z,rx,ry,rz with invariant-culture numbers. An
        /// entry matches only when its name matches, ignoring case, and CityTurrets.KeyFor rebuilds
        /// exactly the given key from its position, so devices of the same name are told apart by
        /// position. The first match wins.
        /// </summary>
        public static bool TryFindDevice(string dna, string key, out float x, out float y, out float z,
            out float rx, out float ry, out float rz)
        {
            x = y = z = rx = ry = rz = 0f;
            var inv = CultureInfo.InvariantCulture;
            string name = DeviceOf(key);
            var items = (dna ?? string.Empty).Split('|');
            foreach (var raw in items)
            {
                var p = raw.Split(',');
                float px, py, pz, prx, pry, prz;
                if (p.Length >= 7
                    && string.Equals(p[0].Trim(), name, StringComparison.OrdinalIgnoreCase)
                    && float.TryParse(p[1], NumberStyles.Float, inv, out px)
                    && float.TryParse(p[2], NumberStyles.Float, inv, out py)
                    && float.TryParse(p[3], NumberStyles.Float, inv, out pz)
                    && float.TryParse(p[4], NumberStyles.Float, inv, out prx)
                    && float.TryParse(p[5], NumberStyles.Float, inv, out pry)
                    && float.TryParse(p[6], NumberStyles.Float, inv, out prz)
                    && CityTurrets.KeyFor(name, px, py, pz) == key)
                {
                    x = px; y = py; z = pz;
                    rx = prx; ry = pry; rz = prz;
                    return true;
                }
            }
            return false;
        }
    }
}
