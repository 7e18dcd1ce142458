using System.Globalization;
using System.Text;

namespace VelteDor.Shared.World;

/// <summary>
/// An extra luminary sharing a primary's system.
/// </summary>
public sealed class StarCompanion
{
    /// <summary>
    /// Label maps 1 to "B" and every other value to "C", so only 1 and 2 give distinct labels.
    /// </summary>
    public readonly int Index;                 // 1 = companion B, 2 = companion C (primary is always letter-A).
    public readonly AnchorKind Anchor;
    public readonly int MassThousandthsSolar;
    public readonly StarClass Class;
    public readonly WorldPos Center;

    public StarCompanion(int index, AnchorKind anchor, int massThousandthsSolar, StarClass starClass, in WorldPos center)
    {
        Index = index;
        Anchor = anchor;
        MassThousandthsSolar = massThousandthsSolar;
        Class = starClass;
        Center = center;
    }

    /// <summary>Letter label: &quot;B&quot; for index 1, &quot;C&quot; otherwise.</summary>
    public string Label => Index == 1 ? "B" : "C";
    /// <summary>
    /// Key fragment such as "/c1" for companion B and "/c2" for C. The invariant culture keeps the
    /// digits locale-independent.
    /// </summary>
    public string KeySuffix => "/c" + Index.ToString(CultureInfo.InvariantCulture);
}

/// <summary>
/// Everything inspectable about one generated system.
/// </summary>
public sealed class StarSystemRecord
{
    public readonly SystemAddress Address;
    public readonly WorldPos Center;
    public readonly int MassThousandthsSolar;
    public readonly int AgeMyr;
    public readonly int MetallicityThousandths;
    public readonly StarClass Class;
    public readonly int BodyCount;
    public readonly AnchorKind Anchor;
    /// <summary>Luminaries sharing this system besides the primary. Empty
    /// <c>= new StarCompanion[0]</c> when single, never null.</summary>
    public readonly StarCompanion[] Companions;

    /// <summary>
    /// The primary always counts, e.g. two companions give 3 stars.
    /// </summary>
    public int StarCount => 1 + Companions.Length;

    public StarSystemRecord(
        in SystemAddress address, in WorldPos center, int massThousandthsSolar, int ageMyr,
        int metallicityThousandths, StarClass starClass, int bodyCount, AnchorKind anchor)
        : this(in address, in center, massThousandthsSolar, ageMyr, metallicityThousandths,
            starClass, bodyCount, anchor, NoCompanions)
    {
    }

    public StarSystemRecord(
        in SystemAddress address, in WorldPos center, int massThousandthsSolar, int ageMyr,
        int metallicityThousandths, StarClass starClass, int bodyCount, AnchorKind anchor,
        StarCompanion[] companions)
    {
        Address = address;
        Center = center;
        MassThousandthsSolar = massThousandthsSolar;
        AgeMyr = ageMyr;
        MetallicityThousandths = metallicityThousandths;
        Class = starClass;
        BodyCount = bodyCount;
        Anchor = anchor;
        // A null companions argument becomes the shared empty array, so Companions is never null
        // and loops need no null check.
        Companions = companions ?? NoCompanions;
    }

    /// <summary>The probe's per-system line: a companion-star system only adds a
    /// "+B=…"/"+C=…" suffix after the base stanza, so single-star output carries no suffix.</summary>
    public string ToProbeLine()
    {
        // The capacity is only a starting size, and the builder grows if the line is longer.
        var line = new StringBuilder(96);
        line.Append(Address.ToKey());
        line.Append(" anchor=").Append(Anchor);
        line.Append(" class=").Append(Class);
        line.Append(" center=").Append(Center);
        // Numbers use the invariant culture so probe lines compare equal across locales.
        line.Append(" mass=").Append(MassThousandthsSolar.ToString(CultureInfo.InvariantCulture)).Append("/1000Msun");
        line.Append(" age=").Append(AgeMyr.ToString(CultureInfo.InvariantCulture)).Append("Myr");
        line.Append(" Z=").Append(MetallicityThousandths.ToString(CultureInfo.InvariantCulture)).Append("/1000");
        line.Append(" bodies=").Append(BodyCount.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; i < Companions.Length; i++)
        {
            var companion = Companions[i];
            // Each companion appends e.g. " +B=<anchor>/<mass>@<center>" in array order. A
            // single-star system adds nothing after "bodies=".
            line.Append(" +").Append(companion.Label).Append('=').Append(companion.Anchor);
            line.Append('/').Append(companion.MassThousandthsSolar.ToString(CultureInfo.InvariantCulture));
            line.Append('@').Append(companion.Center);
        }
        return line.ToString();
    }

    /// <summary>
    /// This array is shared by every single-star record. That sharing is harmless only because it
    /// has zero length.
    /// </summary>
    public static readonly StarCompanion[] NoCompanions = new StarCompanion[0];
}

/// <summary>
/// An orbiting station. Pure data like every other worldgen output here.
/// </summary>
public sealed class StationRecord
{
    public readonly WorldPos Center;
    public readonly float ReserveRadiusM;

    public StationRecord(in WorldPos center, float reserveRadiusM)
    {
        Center = center;
        ReserveRadiusM = reserveRadiusM;
    }

    /// <summary>The probe's per-station line.</summary>
    public string ToProbeLine()
    {
        var line = new StringBuilder(64);
        line.Append("station center=").Append(Center);
        line.Append(" reserve=");
        // The reserve radius goes through WorldPos's fixed formatter rather than float.ToString,
        // so it does not depend on the current culture's number format.
        WorldPos.AppendFixed(line, ReserveRadiusM, 1);
        return line.ToString();
    }
}
