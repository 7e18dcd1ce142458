using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace VelteDor.Shared.World;

/// <summary>
/// City repair service rules shared by server and client:
///   * owner: free for ANY amount;
///   * stranger: a fixed per-kind material mix per 1,000 points
///     (Iron 50 + Aluminum 20 + Silicon 5 per "thousand"), each line
///     CEIL-ed so a job of any positive size costs at least 1 of each
///     material, plus credits at the core's per-point price;
///   * city cores sell under commerce provider ids "CT%08d";
///   * range: 100 m to the core, or a station core's gravity radius when larger.
/// </summary>
public static class CityRepair
{
    /// <summary>Commerce-code vendor namespace for city cores.</summary>
    public const string ProviderPrefix = "CT";

    /// <summary>Per-vendor repair price ceiling (credits per point).</summary>
    public const int MaxPricePerPoint = 1000;

    /// <summary>Direct service reach to the core position (m).</summary>
    public const float ServiceReachM = 100f;

    /// <summary>
    /// Device name of the dock entries read by <see cref="DockPositions"/>.
    /// </summary>
    public const string DockDeviceName = "Service Dock";

    /// <summary>Service reach from a dock (m).</summary>
    public const float DockReachM = 12f;

    /// <summary>
    /// The vendor provider id for a city's core: "CT" + 8-digit id.
    /// </summary>
    /// <param name="cityId">Positive city id (1..99_999_999 fits).</param>
    public static string ProviderIdFor(int cityId)
    {
        // A negative id yields a minus sign and ids over 99,999,999 yield nine digits; both then
        // fail IsCityProvider's length check, so the id would not parse back.
        return ProviderPrefix + cityId.ToString("D8");
    }

    /// <summary>Whether a commerce provider id is a city core ("CT%08d").</summary>
    public static bool IsCityProvider(string? providerId)
    {
        // The length test rejects ids of any other width, so "CT123" is not a city provider even
        // though it has the prefix.
        return !string.IsNullOrEmpty(providerId)
            && providerId!.Length == ProviderPrefix.Length + 8
            && providerId.StartsWith(ProviderPrefix, StringComparison.Ordinal);
    }

    /// <summary>
    /// Parses a city vendor id back to its city id.
    /// </summary>
    public static bool TryParseCityId(string? providerId, out int cityId)
    {
        cityId = 0;
        if (!IsCityProvider(providerId))
        {
            return false;
        }

        // int.TryParse accepts a leading sign, so "CT-0000001" passes the length check but is
        // rejected here by the positive-id test; "CT00000000" is rejected the same way.
        return int.TryParse(providerId!.Substring(ProviderPrefix.Length), out cityId) && cityId > 0;
    }

    /// <summary>
    /// ReachOf(station, gravityRadiusM): the reachable service distance
    /// for a core ‚Äî a station core's gravity radius when it exceeds
    /// <see cref="ServiceReachM"/>, otherwise 100 m.
    /// </summary>
    public static float ReachOf(bool station, float gravityRadiusM)
    {
        // A planet core, or a station whose gravity radius is at most 100 m, always gets the fixed
        // 100 m reach.
        return station && gravityRadiusM > ServiceReachM ? gravityRadiusM : ServiceReachM;
    }

    /// <summary>
    /// Parses the dock positions ("Service Dock,x,y,z,..." entries with at
    /// least seven fields) from a DNA string.
    /// </summary>
    public static List<(float X, float Y, float Z)> DockPositions(string? dna)
    {
        var positions = new List<(float, float, float)>();
        // A null DNA is treated as empty, giving an empty list rather than an exception.
        foreach (var chunk in (dna ?? string.Empty).Split('|'))
        {
            if (chunk.Length == 0 || chunk.StartsWith("S:", StringComparison.Ordinal))
            {
                // Empty or an "S:" chunk, not a device.
                continue;
            }

            var fields = chunk.Split(',');
            // Seven fields are required even though only the name and three coordinates are read,
            // so shorter dock entries are skipped.
            if (fields.Length >= 7
                && string.Equals(fields[0].Trim(), DockDeviceName, StringComparison.OrdinalIgnoreCase)
                && float.TryParse(fields[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var px)
                && float.TryParse(fields[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var py)
                && float.TryParse(fields[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var pz))
            {
                // Entries whose coordinates fail invariant-culture parsing are dropped silently,
                // so the list may be shorter than the number of docks in the DNA.
                positions.Add((px, py, pz));
            }
        }

        return positions;
    }

    /// <summary>
    /// An owner-set price, clamped to the range 0..<see cref="MaxPricePerPoint"/>
    /// credits per point.
    /// </summary>
    public static int ClampPrice(int pricePerPoint)
    {
        // Keeps a stored price within 0..1000 before multiplying, which bounds the credit product.
        return pricePerPoint < 0 ? 0 : (pricePerPoint > MaxPricePerPoint ? MaxPricePerPoint : pricePerPoint);
    }

    /// <summary>
    /// The FIXED per-kind material mix per 1,000 points. Lines are
    /// CEIL-ed per job (see <see cref="MaterialsFor"/>).
    /// </summary>
    private static readonly KeyValuePair<string, int>[] PerThousandPoints = new[]
    {
        new KeyValuePair<string, int>("Iron", 50),
        new KeyValuePair<string, int>("Aluminum", 20),
        new KeyValuePair<string, int>("Silicon", 5)
    };

    /// <summary>
    /// MaterialsFor(structurePoints): the stranger's material bill for
    /// mending the given number of points. Each line is CEIL-ed so even a
    /// tiny job costs at least 1 of EACH material. Non-positive, NaN or
    /// infinite points cost nothing.
    /// </summary>
    public static List<KeyValuePair<string, int>> MaterialsFor(float structurePoints)
    {
        var materials = new List<KeyValuePair<string, int>>();
        // Written as !(x > 0) so NaN fails the test too; a plain x <= 0 check would let NaN
        // through.
        if (!(structurePoints > 0f) || float.IsInfinity(structurePoints))
        {
            return materials;
        }

        // Round to hundredths so float noise does not push a line over the next unit.
        var points = Math.Round((double)structurePoints, 2);
        foreach (var line in PerThousandPoints)
        {
            // The 1e-9 keeps an exact multiple from rounding up. Example: 1000 points gives 50
            // Iron, not 51; 1 point gives 0.05, which becomes 1.
            var amount = (int)Math.Ceiling(points * line.Value / 1000.0 - 1e-9);
            // Ceiling is already at least 1 for any positive input, so this floor only guards
            // rounding that reaches zero (points below 0.005 round to 0).
            if (amount < 1)
            {
                amount = 1;
            }

            materials.Add(new KeyValuePair<string, int>(line.Key, amount));
        }

        return materials;
    }

    /// <summary>
    /// CreditsFor(structurePoints, pricePerPoint, isOwner): the stranger's
    /// credit charge ‚Äî the ceiling of points times the clamped price,
    /// capped at int.MaxValue; 0 for the owner or any non-positive or NaN
    /// points request.
    /// </summary>
    public static int CreditsFor(float structurePoints, int pricePerPoint, bool isOwner)
    {
        // Unlike MaterialsFor, infinity is not rejected here; it reaches the cap below, or yields
        // 0 when the clamped price is 0.
        if (isOwner || !(structurePoints > 0f))
        {
            return 0;
        }

        var credits = Math.Ceiling((double)structurePoints * ClampPrice(pricePerPoint));
        // Caps at int.MaxValue. Example: 3,000,000 points at 1000 credits is 3e9 credits, which
        // clamps to 2,147,483,647.
        return credits > int.MaxValue ? int.MaxValue : (int)credits;
    }

    /// <summary>
    /// Human-readable material bill: "Iron x5, Aluminum x2, Silicon x1".
    /// </summary>
    public static string Describe(IEnumerable<KeyValuePair<string, int>> materials)
    {
        var builder = new StringBuilder();
        foreach (var material in materials)
        {
            if (builder.Length > 0)
            {
                builder.Append(", ");
            }

            // Values are appended with the current culture, which matters only for formatting
            // ints.
            builder.Append(material.Key).Append(" x").Append(material.Value);
        }

        return builder.ToString();
    }
}
