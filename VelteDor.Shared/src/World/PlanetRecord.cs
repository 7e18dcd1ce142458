/*
 * Holds one planet's resolved position, orbit, size, mass, kind and spin, and renders them as a
 * stable key and a one-line text probe.
 */
using System;
using System.Globalization;
using System.Text;

namespace VelteDor.Shared.World
{
    // A located planet, resolved from its derived randomness. Not persisted.
    public sealed class PlanetRecord
    {
        public readonly SystemAddress System;
        public readonly int Index;
        public readonly WorldPos Center;
        public readonly double OrbitRadiusM;
        public readonly int RadiusKm;
        public readonly int MassHundredthsEarth;
        public readonly BodyKind Kind;
        public readonly float SpinDegPerSec;

        public PlanetRecord(in SystemAddress system, int index, in WorldPos center,
            double orbitRadiusM, int radiusKm, int massHundredthsEarth,
            BodyKind kind, float spinDegPerSec)
        {
            System = system;
            Index = index;
            Center = center;
            OrbitRadiusM = orbitRadiusM;
            RadiusKm = radiusKm;
            MassHundredthsEarth = massHundredthsEarth;
            Kind = kind;
            SpinDegPerSec = spinDegPerSec;
        }

        /// <summary>
        /// Keys nest under the system key, so planet 3 of a system keyed S reads "S/b3";
        /// GravityField uses this string as the body key.
        /// </summary>
        public string ToKey() => System.ToKey() + "/b" + Index.ToString(CultureInfo.InvariantCulture);

        // <key> kind=<BodyKind> center=<WorldPos.ToString()> dist=<m, F1> radius=<km>km mass=<hundredths>/100Mearth spin=<deg/s, F3>
        public string ToProbeLine()
        {
            // The capacity only sizes the buffer at the start, and longer lines still grow it.
            var sb = new StringBuilder(112);
            sb.Append(ToKey());
            sb.Append(" kind=").Append(Kind.ToString());
            sb.Append(" center=").Append(Center.ToString());
            sb.Append(" dist=");
            // The orbit radius prints with one decimal and spin below it with three, both through
            // WorldPos.AppendFixed; mass stays as the stored integer hundredths, for example 100
            // for one Earth mass.
            WorldPos.AppendFixed(sb, OrbitRadiusM, 1);
            sb.Append(" radius=").Append(RadiusKm.ToString(CultureInfo.InvariantCulture)).Append("km");
            sb.Append(" mass=").Append(MassHundredthsEarth.ToString(CultureInfo.InvariantCulture)).Append("/100Mearth");
            sb.Append(" spin=");
            WorldPos.AppendFixed(sb, SpinDegPerSec, 3);
            return sb.ToString();
        }
    }
}
