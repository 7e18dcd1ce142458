/*
 * Immutable description of one galaxy, set once by the constructor: address, center, radius in
 * meters and light-years, mass, age, metallicity, kind, system count and core anchor. ToProbeLine
 * flattens it into a single space-separated line of key=value fields.
 */
using System.Globalization;

namespace VelteDor.Shared.World;

public sealed class GalaxyRecord
{
    public readonly GalaxyAddress Address;
    public readonly WorldPos Center;
    public readonly double RadiusM;
    public readonly int RadiusLy;
    public readonly int MassBillionSolar;
    public readonly int AgeMyr;
    public readonly int MetallicityThousandths;
    public readonly GalaxyKind Kind;
    public readonly int SystemCount;
    public readonly AnchorKind CoreAnchor;

    public GalaxyRecord(
        in GalaxyAddress address,
        in WorldPos center,
        double radiusM,
        int radiusLy,
        int massBillionSolar,
        int ageMyr,
        int metallicityThousandths,
        GalaxyKind kind,
        int systemCount,
        AnchorKind coreAnchor)
    {
        Address = address;
        Center = center;
        RadiusM = radiusM;
        RadiusLy = radiusLy;
        MassBillionSolar = massBillionSolar;
        AgeMyr = ageMyr;
        MetallicityThousandths = metallicityThousandths;
        Kind = kind;
        SystemCount = systemCount;
        CoreAnchor = coreAnchor;
    }

    public string ToProbeLine()
    {
        // Integers are written with the invariant culture so the line reads the same under any
        // locale. Units follow as text, as in radius=…ly, mass=…e9Msun and Z=…/1000, and the meter
        // radius is not printed.
        var sb = new System.Text.StringBuilder(96);
        sb.Append(Address.ToKey());
        sb.Append(" kind=").Append(Kind.ToString());
        sb.Append(" center=").Append(Center.ToString());
        sb.Append(" radius=").Append(RadiusLy.ToString(CultureInfo.InvariantCulture)).Append("ly");
        sb.Append(" mass=").Append(MassBillionSolar.ToString(CultureInfo.InvariantCulture)).Append("e9Msun");
        sb.Append(" age=").Append(AgeMyr.ToString(CultureInfo.InvariantCulture)).Append("Myr");
        sb.Append(" Z=").Append(MetallicityThousandths.ToString(CultureInfo.InvariantCulture)).Append("/1000");
        sb.Append(" systems=").Append(SystemCount.ToString(CultureInfo.InvariantCulture));
        sb.Append(" core=").Append(CoreAnchor.ToString());
        return sb.ToString();
    }
}
