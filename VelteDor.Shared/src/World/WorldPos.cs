using System;
using System.Text;

namespace VelteDor.Shared.World;

/// <summary>
/// A world position: an integer cube-cell address per axis plus a float offset in meters
/// within that cell. Both ends derive the grid cell, its local offset and the floating-origin
/// translation from this.
/// </summary>
public readonly struct WorldPos
{
    /// <summary>Canonical finite-cube X. Every cell axis is public; there is no cap alias.</summary>
    public readonly long Cx;
    /// <summary>
    /// Cell indices are unbounded longs. Only the float offset is confined to one cell.
    /// </summary>
    public readonly long Cy;
    public readonly long Cz;
    /// <summary>Float cell offset, METERS in [0, edge).</summary>
    public readonly float Ox;
    public readonly float Oy;
    public readonly float Oz;

    /// <summary>
    /// Raw fields are not normalized here, so every public path goes through NormalizeAxis or
    /// Normalized.
    /// </summary>
    private WorldPos(long cx, long cy, long cz, float ox, float oy, float oz)
    {
        Cx = cx; Cy = cy; Cz = cz;
        Ox = ox; Oy = oy; Oz = oz;
    }

    /// <summary>Normalizes absolute meters (client gob positions) into cell + meters.</summary>
    public static WorldPos FromMeters(double x, double y, double z)
    {
        // Absolute meters start from cell 0 and are carried into whole cells. For example, x = -1
        // becomes cell -1 with offset 4095.
        NormalizeAxis(0, x, out var cx, out var ox);
        NormalizeAxis(0, y, out var cy, out var oy);
        NormalizeAxis(0, z, out var cz, out var oz);
        return new WorldPos(cx, cy, cz, ox, oy, oz);
    }

    /// <summary>Cell-space construction with the same normalization rules (synced position reports).</summary>
    public static WorldPos FromCell(long cx, long cy, long cz, float ox, float oy, float oz)
        => new WorldPos(cx, cy, cz, ox, oy, oz).Normalized();

    /// <summary>Decided normalization contract (world-build §6.3): each axis normalizes
    /// independently INTO the finite cube to [0, edge). Cell is an unbounded integer;
    /// float precision near 4096 is handled by the rebase.</summary>
    public WorldPos Normalized()
    {
        // An offset that is already in range leaves its cell unchanged, so normalizing twice
        // changes nothing.
        NormalizeAxis(Cx, Ox, out var cx, out var ox);
        NormalizeAxis(Cy, Oy, out var cy, out var oy);
        NormalizeAxis(Cz, Oz, out var cz, out var oz);
        return new WorldPos(cx, cy, cz, ox, oy, oz);
    }

    /// <summary>Exact-integer cell delta + float offset delta: the wire-encodable displacement.
    /// World positions are ONLY ever subtracted cell-wise, so large absolute coordinates never
    /// lose precision in an overlap test.</summary>
    public Vec3d DeltaTo(in WorldPos other)
    {
        // The cell difference is an exact long before it is scaled. Only the offsets are
        // subtracted in double, which keeps nearby points precise far from the origin.
        const double E = WorldConstants.WORLD_CELL_SIZE_M;
        return new Vec3d(
            (other.Cx - Cx) * E + ((double)other.Ox - (double)Ox),
            (other.Cy - Cy) * E + ((double)other.Oy - (double)Oy),
            (other.Cz - Cz) * E + ((double)other.Oz - (double)Oz));
    }

    /// <summary>Applies a small meter displacement and renormalizes (movement integration).</summary>
    public WorldPos Offset(in Vec3d meters)
    {
        // The offset is widened to double before the displacement is added. A step of more than
        // one cell still carries correctly through Floor.
        NormalizeAxis(Cx, Ox + meters.X, out var cx, out var ox);
        NormalizeAxis(Cy, Oy + meters.Y, out var cy, out var oy);
        NormalizeAxis(Cz, Oz + meters.Z, out var cz, out var oz);
        return new WorldPos(cx, cy, cz, ox, oy, oz);
    }

    public double DistanceTo(in WorldPos other) => DeltaTo(other).Length;

    public bool Equals(in WorldPos other)
        => Cx == other.Cx && Cy == other.Cy && Cz == other.Cz &&
           Ox == other.Ox && Oy == other.Oy && Oz == other.Oz;
    public override bool Equals(object? obj) => obj is WorldPos o && Equals(in o);
    public override int GetHashCode()
    {
        // Hash64.Mix over the 64-bit cell axes and the float bits, XOR-folded to 32 bits.
        ulong h = Hash64.Mix(0UL, Cx, Cy, Cz);
        // The float bit patterns are hashed, not the float values, so equal offsets give equal
        // hashes.
        h = Hash64.Mix(h, BitConverter.SingleToInt32Bits(Ox), BitConverter.SingleToInt32Bits(Oy), BitConverter.SingleToInt32Bits(Oz));
        return (int)(h ^ (h >> 32));
    }

    /// <summary>Canonical, locale-independent form for logs and assertions (never localized).</summary>
    public override string ToString()
    {
        var sb = new StringBuilder(48);
        sb.Append("c(").Append(Cx).Append(',').Append(Cy).Append(',').Append(Cz).Append(")+o(");
        AppendFixed(sb, Ox, 4);
        sb.Append(',');
        AppendFixed(sb, Oy, 4);
        sb.Append(',');
        AppendFixed(sb, Oz, 4);
        sb.Append(')');
        return sb.ToString();
    }

    // Round-half-up to <maxDecimals> fractional digits, trimming trailing zeros.
    internal static void AppendFixed(StringBuilder sb, double value, int maxDecimals = 4)
        => AppendFixed(sb, value, maxDecimals, true);

    // trimTrailingZeros=false keeps a whole value's decimal point and all its zeros.
    // The InvariantCulture rendering pins the '.' separator.
    internal static void AppendFixed(StringBuilder sb, double value, int maxDecimals, bool trimTrailingZeros)
    {
        long scale = 1;
        // With maxDecimals 4 the scale is 10,000.
        for (int i = 0; i < maxDecimals; i++) scale *= 10;
        double abs = Math.Abs(value);
        // beyond long range the multiplied value would overflow: write the integer digits directly
        if (abs >= ((double)long.MaxValue) / scale)
        {
            if (value < 0) sb.Append('-');
            sb.Append(abs.ToString("F0", System.Globalization.CultureInfo.InvariantCulture));
            sb.Append('.');
            sb.Append('0', trimTrailingZeros ? 1 : maxDecimals);
            return;
        }
        // Rounding is half-up on the magnitude. 1.23456 becomes 12,346, which renders "1.2346".
        // 2.5 gives frac 5000, trimmed to "2.5". 3 keeps one digit and renders "3.0".
        long fixedV = (long)Math.Floor(abs * scale + 0.5);
        // no minus zero: a value rounding to fixed zero renders "0", never "-0"
        if (value < 0 && fixedV != 0) sb.Append('-');
        sb.Append(fixedV / scale).Append('.');
        long frac = fixedV % scale;
        int width = maxDecimals;
        // At least one fractional digit always remains.
        while (trimTrailingZeros && width > 1 && frac % 10 == 0) { frac /= 10; width--; }
        string digits = frac.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Left zero padding keeps a fraction such as 0.05 as "05", not "5".
        sb.Append('0', width - digits.Length).Append(digits);
    }

    private static void NormalizeAxis(long cell, double offset, out long outCell, out float outOffset)
    {
        const double E = WorldConstants.WORLD_CELL_SIZE_M;
        // Floor, not truncation, carries negative offsets down a cell. -1 gives carry -1 and
        // offset 4095.
        double carry = Math.Floor(offset / E);
        long newCell = cell + (long)carry;
        var newOffset = (float)(offset - carry * E);
        // single float step: a result that rounds up to exactly E carries one cell.
        if (newOffset >= E) { newCell++; newOffset = 0f; }
        else if (newOffset < 0f) newOffset = 0f;
        outCell = newCell;
        outOffset = newOffset;
    }
}
