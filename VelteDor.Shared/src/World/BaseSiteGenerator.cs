using VelteDor.Shared.Protocol;

namespace VelteDor.Shared.World;

/// <summary>
/// Generates the Base Sites of a star system: a glasteroid city on every
/// HoopLike Formation, plus a few free-floating sites in the universe's home
/// system. Everything derives deterministically from the universe seed and
/// the site's address.
/// </summary>
public static class BaseSiteGenerator
{
    /// <summary>
    /// This salt appears in the base-site seed, the home-site count stream and the city seed;
    /// changing it moves every site and city in every universe.
    /// </summary>
    private const long Stream = 4214453158275948747L;
    private const int HomeSiteMin = 1;
    private const int HomeSiteMax = 3;
    /// <summary>
    /// HoopLike sites take indices starting at 1000, so they cannot collide with home sites, which
    /// take 0..2.
    /// </summary>
    private const int HoopLikeSiteIndexBase = 1000;
    private const int MinPrefabIndex = 0;
    private const int RockPrefabCount = 10;
    private const int MinVisualScale = 200;
    private const int MaxVisualScale = 400;
    private const int SpindleDeckM = 300;
    private const int PlacementAttempts = 16;
    private const int MinDistanceM = 12_000;
    private const int MaxDistanceM = 60_000;
    private const double ClearanceM = 500d;

    public static void ListForSystem(ulong universeSeed, in SystemAddress system, List<BaseSiteRecord> into)
    {
        if (into is null)
            throw new ArgumentNullException(nameof(into));

        var sitting = new List<FormationRecord>();
        FormationGenerator.ListForSystem(universeSeed, in system, sitting);

        // Only the HoopLike Formations host a city; every other kind is
        // filtered out by BuildForFormation.
        var placed = new List<BaseSiteRecord>();
        for (var i = 0; i < sitting.Count; i++)
        {
            var b = BuildForFormation(universeSeed, sitting[i]);
            if (b is not null) placed.Add(b);
        }

        if (FormationGenerator.IsHomeSystem(in system))
            ListHomeSites(universeSeed, in system, sitting, placed);

        // Sorting by ordinal key makes the output order independent of generation order and
        // culture. TryGet and any probe comparison depend on this stable order.
        placed.Sort(static (a, b) => string.CompareOrdinal(a.Address.ToKey(), b.Address.ToKey()));
        into.AddRange(placed);
    }

    /// <summary>The free-floating sites of the universe's home system.</summary>
    private static void ListHomeSites(ulong universeSeed, in SystemAddress system,
        List<FormationRecord> formations, List<BaseSiteRecord> placed)
    {
        if (!UniverseGenerator.TryGetSystem(universeSeed, in system, out var star))
            return;

        var rng = new DeterministicRng(Hash64.Mix(
            FormationGenerator.SystemSeed(universeSeed, in system), Stream));
        // The count is drawn from 1 to 3 inclusive, but each site may still fail placement, so the
        // home system can end up with fewer.
        var count = rng.NextInt(HomeSiteMin, HomeSiteMax + 1);
        var reserveCenter = WorldReserve.GetCenter(universeSeed);

        for (var index = 0; index < count; index++)
        {
            // Each site is added before the next one is built, so later sites test clearance
            // against earlier ones. The order of the index therefore affects where sites land.
            var built = Build(universeSeed, in system, in star.Center, in reserveCenter, index,
                formations, placed);
            if (built is not null) placed.Add(built);
        }
    }

    /// <summary>
    /// The glasteroid city site of a specific HoopLike Formation. Scale, rock,
    /// and the city seed all derive from the formation's address: every
    /// connection computes the same result with no storage and no message.
    /// </summary>
    public static BaseSiteRecord? BuildForFormation(ulong universeSeed, FormationRecord formation)
    {
        // Only a Hidden megahull hosts a city.
        if (formation is null || formation.Kind != FormationKind.Hidden)
            return null;

        // The site's address must match the one FormationBaseHollowRadiusM derives; both add the
        // same base to the formation index.
        var address = new BaseSiteAddress(formation.Address.System, HoopLikeSiteIndexBase + formation.Address.Index);
        var seed = BaseSiteSeed(universeSeed, in address);
        var rng = new DeterministicRng(seed);
        // The draw order (prefab, then scale) must stay the same as in FormationBaseHollowRadiusM,
        // or the hollow radius would be computed for a different rock than the one built.
        var prefab = rng.NextInt(MinPrefabIndex, RockPrefabCount);
        var scale = rng.NextInt(MinVisualScale, MaxVisualScale + 1);
        var orientation = FormationGenerator.RandomOrientation(ref rng);
        // The city seed hashes the site seed rather than drawing from the rng, so it does not
        // shift when draws are added. The mask keeps it non-negative as an int.
        var citySeed = (int)(Hash64.Mix(seed, Stream) & 0x7FFF_FFFFUL);
        // Angles are drawn as hundredths of a degree: azimuth in [0, 360) and elevation in [-90,
        // 90].
        var siteAzimuth = rng.NextInt(0, 36_000) / 100f;
        var siteElevation = rng.NextInt(-9_000, 9_001) / 100f;
        var cityYaw = rng.NextInt(0, 36_000) / 100f;
        scale = FitScaleToField(prefab, scale, formation.OuterRadiusM);

        return new BaseSiteRecord(in address, in formation.Center, scale, (byte)prefab, in orientation,
            citySeed, siteAzimuth, siteElevation, cityYaw);
    }

    /// <summary>
    /// The hollow radius in metres around a formation's glasteroid city: the
    /// rock mesh radius at its fitted scale, rounded up, plus a deck of
    /// headroom. Deterministic in the universe seed and the formation's address.
    /// </summary>
    public static int FormationBaseHollowRadiusM(ulong universeSeed, in FormationAddress address, float outerRadiusM)
    {
        var baseAddress = new BaseSiteAddress(address.System, HoopLikeSiteIndexBase + address.Index);
        var rng = new DeterministicRng(BaseSiteSeed(universeSeed, in baseAddress));
        var prefab = rng.NextInt(MinPrefabIndex, RockPrefabCount);
        var scale = rng.NextInt(MinVisualScale, MaxVisualScale + 1);
        scale = FitScaleToField(prefab, scale, outerRadiusM);
        // The rock radius rounded up, plus the deck headroom.
        return (int)((WorldConstants.RockMeshRadiusMm(prefab) * (long)scale + 999L) / 1000L) + SpindleDeckM;
    }

    /// <summary>
    /// Caps the rolled scale so the rock fits within 70 percent of the
    /// megahull's outer radius less the deck headroom; the scale never drops
    /// below the minimum visual scale.
    /// </summary>
    private static int FitScaleToField(int mesh, int scale, float outerRadiusM)
    {
        // The limit is 70 percent of the outer radius minus 300 m. For example, an outer radius of
        // 2000 m gives 1400 - 300 = 1100 m; with a 1500 mm mesh, the fit is 1100*1000/1500 = 733.
        var limit = (long)outerRadiusM * 700L / 1000L - SpindleDeckM;
        var fit = limit * 1000L / WorldConstants.RockMeshRadiusMm(mesh);
        if (scale > fit)
            scale = (int)fit;
        // The minimum wins over the fit, so on a small megahull the rock may exceed the 70 percent
        // limit.
        return scale >= MinVisualScale ? scale : MinVisualScale;
    }

    public static bool TryGet(ulong universeSeed, in BaseSiteAddress address, out BaseSiteRecord record)
    {
        var within = new List<BaseSiteRecord>();
        // This regenerates the whole system on every call; there is no cache.
        ListForSystem(universeSeed, in address.System, within);
        for (var i = 0; i < within.Count; i++)
        {
            if (within[i].Address.Index == address.Index)
            {
                record = within[i];
                return true;
            }
        }

        record = null!;
        return false;
    }

    public static ulong BaseSiteSeed(ulong universeSeed, in BaseSiteAddress address)
    {
        var galaxy = address.System.Galaxy;
        return Hash64.Mix(
            Hash64.Mix(universeSeed, Stream, galaxy.Gx, galaxy.Gy, galaxy.Gz),
            address.System.Index,
            address.Index);
    }

    /// <summary>
    /// Rejection-samples up to sixteen spots around the system center that
    /// clear the reserve, every Formation, and every site already placed, using
    /// the rock's radius at its rolled scale.
    /// </summary>
    private static BaseSiteRecord? Build(ulong universeSeed, in SystemAddress system, in WorldPos systemCenter,
        in WorldPos reserveCenter, int index, List<FormationRecord> formations, List<BaseSiteRecord> placed)
    {
        var address = new BaseSiteAddress(system, index);
        var seed = BaseSiteSeed(universeSeed, in address);
        var rng = new DeterministicRng(seed);
        var prefab = rng.NextInt(MinPrefabIndex, RockPrefabCount);
        var scale = rng.NextInt(MinVisualScale, MaxVisualScale + 1);
        var orientation = FormationGenerator.RandomOrientation(ref rng);
        var citySeed = (int)(Hash64.Mix(seed, Stream) & 0x7FFF_FFFFUL);
        var siteAzimuth = rng.NextInt(0, 36_000) / 100f;
        var siteElevation = rng.NextInt(-9_000, 9_001) / 100f;
        var cityYaw = rng.NextInt(0, 36_000) / 100f;
        // The scale is in thousandths, so the mesh millimetres times the scale, divided by 1000,
        // gives the radius in metres.
        var radiusM = (long)WorldConstants.RockMeshRadiusMm(prefab) * scale / 1000d;

        // Each attempt consumes rng draws, so a rejected spot changes every later candidate; after
        // 16 failures the site is dropped and null is returned.
        for (var attempt = 0; attempt < PlacementAttempts; attempt++)
        {
            var direction = FormationGenerator.RandomUnitVector(ref rng);
            var distance = rng.NextInt(MinDistanceM, MaxDistanceM + 1);
            var center = systemCenter.Offset(new Vec3d(
                direction.X * distance, direction.Y * distance, direction.Z * distance));
            if (!IsClear(in center, radiusM, formations, placed, in reserveCenter))
                continue;
            return new BaseSiteRecord(in address, in center, scale, (byte)prefab, in orientation,
                citySeed, siteAzimuth, siteElevation, cityYaw);
        }

        return null;
    }

    private static bool IsClear(in WorldPos center, double radiusM, List<FormationRecord> formations,
        List<BaseSiteRecord> placed, in WorldPos reserveCenter)
    {
        if (WorldReserve.IsReserved(in reserveCenter, in center, radiusM + ClearanceM))
            return false;

        for (var i = 0; i < formations.Count; i++)
        {
            var formation = formations[i];
            // This is the surface-to-surface gap: centre distance minus both radii must be at
            // least 500 m.
            if (formation.Center.DistanceTo(in center) - formation.OuterRadiusM - radiusM < ClearanceM)
                return false;
        }
        for (var i = 0; i < placed.Count; i++)
        {
            var existing = placed[i];
            if (existing.Position.DistanceTo(in center) - existing.RadiusM - radiusM < ClearanceM)
                return false;
        }

        return true;
    }
}

/// <summary>
/// A generated Base Site. Cheaply regenerated; never persisted. The Position
/// is the rock's deterministic world center. CitySeed drives the city builder.
/// </summary>
public sealed class BaseSiteRecord
{
    public readonly BaseSiteAddress Address;
    public readonly WorldPos Position;
    public readonly int VisualScale;
    public readonly byte AsteroidPrefabIndex;
    public readonly Quatf AsteroidRotation;
    public readonly int CitySeed;
    /// <summary>Where ON the hull the city sits: uniform around the spin axis, degrees.</summary>
    public readonly float SiteAzimuth;
    /// <summary>Latitude of the sited position, degrees.</summary>
    public readonly float SiteElevation;
    /// <summary>Which way the city's streets point, degrees.</summary>
    public readonly float CityYaw;

    public BaseSiteRecord(in BaseSiteAddress address, in WorldPos position, int visualScale,
        byte asteroidPrefabIndex, in Quatf asteroidRotation, int citySeed, float siteAzimuth,
        float siteElevation, float cityYaw)
    {
        Address = address;
        Position = position;
        VisualScale = visualScale;
        AsteroidPrefabIndex = asteroidPrefabIndex;
        AsteroidRotation = asteroidRotation;
        CitySeed = citySeed;
        SiteAzimuth = siteAzimuth;
        SiteElevation = siteElevation;
        CityYaw = cityYaw;
    }

    /// <summary>The rock's radius at its rolled scale.</summary>
    public long RadiusMm => (long)WorldConstants.RockMeshRadiusMm(AsteroidPrefabIndex) * VisualScale;

    public double RadiusM => RadiusMm / 1000d;

    /// <summary>One equal-bytes line for the regression probe.</summary>
    public string ToProbeLine()
    {
        // All numbers use the invariant culture and fixed formatting so the line's bytes match
        // across machines.
        var sb = new System.Text.StringBuilder(160);
        sb.Append(Address.ToKey());
        sb.Append(" pos=").Append(Position);
        sb.Append(" mesh=").Append(AsteroidPrefabIndex.ToString(System.Globalization.CultureInfo.InvariantCulture));
        sb.Append(" scale=").Append(VisualScale.ToString(System.Globalization.CultureInfo.InvariantCulture));
        sb.Append(" radius=");
        WorldPos.AppendFixed(sb, RadiusM, 1);
        sb.Append("m citySeed=").Append(CitySeed.ToString(System.Globalization.CultureInfo.InvariantCulture));
        sb.Append(" az=");
        WorldPos.AppendFixed(sb, SiteAzimuth, 2);
        sb.Append(" el=");
        WorldPos.AppendFixed(sb, SiteElevation, 2);
        sb.Append(" yaw=");
        WorldPos.AppendFixed(sb, CityYaw, 2);
        return sb.ToString();
    }
}
