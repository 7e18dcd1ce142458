using System;
using System.Collections.Generic;
using VelteDor.Shared.Protocol;

namespace VelteDor.Shared.World;

/// <summary>
///     The deterministic asteroid field: every field rock computed on demand from the universe seed, stored as
///     nothing. Pure and engine-free: the server and the client derive the same list from the same seed.
///     The formation-local frame has y as the thickness axis of belts and rings; the formation's orientation turns
///     that frame into the world.
/// </summary>
public static class RockGenerator
{
    // The generation cell: a 512 m cube. Each axis of a cell index is packed into a 10-bit field of the key.
    private const int AxisOffset = 512; // the key's per-axis 10-bit field holds each -512..511 cell index as a nonnegative code.
    /// <summary>
    /// Each axis field is 10 bits wide, so masking with 1023 after a shift recovers one axis code
    /// before the offset is taken back off.
    /// </summary>
    private const int AxisMask = 1023;
    /// <summary>
    /// The cell size in millimetres: all rock positions and radii are integer millimetres, so
    /// distance tests stay exact in long arithmetic.
    /// </summary>
    private const int CellSizeMm = 512000;
    private const double CellSizeM = 512.0;

    // The gap every rock keeps from a higher-priority neighbor, on top of both radii.
    private const long MinGapMm = 50000;

    // The version marker mixed into every field seed.
    private const long FieldVersion = 9029589358589279639L;
    /// <summary>
    /// Salts the station-field layout seed so it never shares a stream with the per-cell field
    /// draws of the same formation.
    /// </summary>
    private const long StationFieldSalt = 0x57A7;

    // Sizes roll from [SizeMin, SizeMax); a rock's scale is size / 10. Meshes roll from [0, MeshCount).
    private const int SizeMin = 5;
    /// <summary>
    /// Exclusive upper bound: sizes run 5..50, so scales run 0.5..5.0.
    /// </summary>
    private const int SizeMax = 51;
    private const int MeshCount = 10;

    /// <summary>
    /// Taken over every mesh at the largest size, SizeMax - 1; the exclusion reach depends on it
    /// and is fixed once at type load.
    /// </summary>
    private static readonly long MaxRadiusMm = ComputeMaxRadiusMm();

    // The reach for "is a neighboring rock big enough to exclude one of mine, and close enough": both rocks are at or
    // under MaxRadiusMm, so anything nearer than their two radii plus the gap sits within a cube of this many cells
    // either side of a rock's own cell -- a fixed range, never size-dependent.
    internal static readonly int ReachCells = (int)((2 * MaxRadiusMm + MinGapMm + CellSizeMm - 1) / CellSizeMm);

    // A station field's layout depends on the formation seed alone: compute once on first need, keep it.
    private static readonly Dictionary<ulong, StationFieldLayout> StationFieldCache = new();

    private static long ComputeMaxRadiusMm()
    {
        long max = 0;
        // Every mesh is scanned because the radius for one size differs by mesh; the bound must
        // cover the worst one.
        for (int meshIndex = 0; meshIndex < MeshCount; meshIndex++)
        {
            max = Math.Max(max,
                WorldConstants.RockRadiusMmForSize(meshIndex, SizeMax - 1));
        }

        return max;
    }

    public static int EncodeCell(int ix, int iy, int iz)
    {
        // Out-of-range indices would overflow their 10-bit field into the neighbouring axis and
        // alias another cell, so they are rejected rather than wrapped.
        if (!InAxisRange(ix) || !InAxisRange(iy) || !InAxisRange(iz))
        {
            throw new ArgumentOutOfRangeException(nameof(ix), "Formation-local cell out of the encodable range.");
        }

        // Example: cell (-1, 0, 2) packs as 511 | 512 << 10 | 514 << 20. The top axis ends at bit
        // 29, so a key is never negative.
        return (ix + AxisOffset) | ((iy + AxisOffset) << 10) | ((iz + AxisOffset) << 20);
    }

    public static void DecodeCell(int cellIndex, out int ix, out int iy, out int iz)
    {
        ix = (cellIndex & AxisMask) - AxisOffset;
        iy = ((cellIndex >> 10) & AxisMask) - AxisOffset;
        iz = ((cellIndex >> 20) & AxisMask) - AxisOffset;
    }

    public static bool InAxisRange(int i) => i >= -AxisOffset && i < AxisOffset;

    /// <summary>
    ///     The rocks generated in one cell of one formation, already thinned against every higher-priority rock
    ///     within the exclusion reach, sorted by address key. The result depends only on the cell, never on what was
    ///     asked for around it or in what order. Bands other than 0 yield no records.
    /// </summary>
    public static void ListForCell(ulong universeSeed, in FormationRecord formation, int band, int cellIndex,
        List<RockRecord> into)
    {
        if (formation == null)
        {
            throw new ArgumentNullException(nameof(formation));
        }

        if (into == null)
        {
            throw new ArgumentNullException(nameof(into));
        }

        // The reserve centre depends on the universe seed only and is fetched once per call, then
        // passed down so neighbour cells see the same value.
        var reserveCenter = WorldReserve.GetCenter(universeSeed);
        var kept = new List<RockRecord>();
        // A fresh cache per call keeps the result independent of any earlier query, as the summary
        // promises.
        ListForCell(formation, band, cellIndex, new RawCache(), kept, in reserveCenter);
        // Candidates come out in draw order; sorting by key makes the output order match the one
        // used by every other listing.
        kept.Sort(CompareByKey);
        into.AddRange(kept);
    }

    // The shared cell pass: `cache` keys the raw candidates only, so a caller batching many cells amortizes the
    // drawing of neighbor cells.
    private static void ListForCell(FormationRecord formation, int band, int cellIndex, RawCache cache,
        List<RockRecord> into, in WorldPos reserveCenter)
    {
        DecodeCell(cellIndex, out var ix, out var iy, out var iz);
        var raw = Raw(formation, band, ix, iy, iz, cache, in reserveCenter);
        if (raw.Count == 0)
        {
            return;
        }

        // One gap for the whole pass, the same one the shape test adds around an inner radius.
        long gapMm = MinGapMm;
        for (int i = 0; i < raw.Count; i++)
        {
            var candidate = raw[i];
            // Exclusion looks at raw candidates, not survivors: a rock dropped by a third rock can
            // still drop this one. This keeps each cell's result local and order-free, at the cost
            // of thinning more than a greedy pass would.
            if (IsDropped(formation, band, ix, iy, iz, candidate, gapMm, cache, in reserveCenter))
            {
                continue;
            }

            into.Add(Build(formation, band, candidate));
        }
    }

    private static bool IsDropped(FormationRecord formation, int band, int ix, int iy, int iz, Candidate c,
        long gapMm, RawCache cache, in WorldPos reserveCenter)
    {
        // The neighbour box is (2 * ReachCells + 1)^3 cells, the candidate's own cell included,
        // since two rocks in one cell can also crowd.
        int reach = ReachCells;
        for (int dx = -reach; dx <= reach; dx++)
        {
            for (int dy = -reach; dy <= reach; dy++)
            {
                for (int dz = -reach; dz <= reach; dz++)
                {
                    int nx = ix + dx;
                    int ny = iy + dy;
                    int nz = iz + dz;
                    // Cells past the encodable range are never generated, so they hold no rocks to
                    // test against.
                    if (!InAxisRange(nx) || !InAxisRange(ny) || !InAxisRange(nz))
                    {
                        continue;
                    }

                    // Drawn through the shared cache, so each neighbour cell is generated once
                    // however many candidates ask for it.
                    var others = Raw(formation, band, nx, ny, nz, cache, in reserveCenter);
                    for (int k = 0; k < others.Count; k++)
                    {
                        var other = others[k];
                        // A candidate is matched to itself by cell and index; seeds alone could in
                        // principle repeat.
                        if (other.CellIndex == c.CellIndex && other.Index == c.Index)
                        {
                            continue;
                        }

                        // Only a strictly higher-priority neighbor can drop this rock, and it does so when the two
                        // are nearer than both radii plus the gap.
                        if (!HasPriority(other, c))
                        {
                            continue;
                        }

                        // Squared distances stay in long: at most a few cells apart, the
                        // coordinates are far below the range where squaring overflows.
                        long required = c.RadiusMm + other.RadiusMm + gapMm;
                        long ex = other.X - c.X;
                        long ey = other.Y - c.Y;
                        long ez = other.Z - c.Z;
                        // Strictly less: two rocks that sit exactly at radii plus gap both
                        // survive.
                        if (ex * ex + ey * ey + ez * ez < required * required)
                        {
                            return true;
                        }
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    ///     The lookup half of "nothing stored": find one rock by address by recomputing the cell the address names
    ///     and keeping the surviving entry whose index matches. False when no surviving rock matches or the address
    ///     belongs to another formation.
    /// </summary>
    public static bool TryGet(ulong universeSeed, in FormationRecord formation, in RockAddress address,
        out RockRecord rock)
    {
        rock = default;
        // An address from another formation cannot be looked up here, so it fails without
        // generating anything.
        if (formation == null || !address.Formation.Equals(formation.Address))
        {
            return false;
        }

        var found = new List<RockRecord>();
        var reserveCenter = WorldReserve.GetCenter(universeSeed);
        // Only the named cell is generated; the result matches ListForCell for the same cell,
        // because a cell's survivors never depend on the query.
        ListForCell(formation, address.Band, address.CellIndex, new RawCache(), found, in reserveCenter);
        for (int i = 0; i < found.Count; i++)
        {
            // Index is the candidate's draw index within its cell, not its position in the list,
            // so gaps left by dropped rocks do not shift it.
            if (found[i].Address.Index == address.Index)
            {
                rock = found[i];
                return true;
            }
        }

        return false;
    }

    /// <summary>
    ///     Generate every rock of a formation whose position lies within <paramref name="radiusM" /> of a world
    ///     point, sorted by address key.
    /// </summary>
    public static void ListNear(ulong universeSeed, FormationRecord formation, in WorldPos position, double radiusM,
        List<RockRecord> into)
    {
        if (formation == null)
        {
            throw new ArgumentNullException(nameof(formation));
        }

        if (into == null)
        {
            throw new ArgumentNullException(nameof(into));
        }

        // A query sphere that cannot touch the formation's outer sphere matches nothing.
        var delta = formation.Center.DeltaTo(in position);
        // Rock positions are inside the outer radius, so any query sphere farther than the two
        // radii together holds none of them.
        double covering = formation.OuterRadiusM + radiusM;
        if (delta.LengthSquared > covering * covering)
        {
            return;
        }

        // Turned into the formation-local frame, where cells are axis-aligned; the cell box is
        // that of the query sphere's bounding cube.
        var local = RotateInverse(formation.Orientation, delta);
        double cell = CellSizeM;
        // Clamping keeps the box inside the encodable range, so EncodeCell never throws for a far
        // query.
        int cx0 = ClampAxis(Math.Floor((local.X - radiusM) / cell));
        int cx1 = ClampAxis(Math.Floor((local.X + radiusM) / cell));
        int cy0 = ClampAxis(Math.Floor((local.Y - radiusM) / cell));
        int cy1 = ClampAxis(Math.Floor((local.Y + radiusM) / cell));
        int cz0 = ClampAxis(Math.Floor((local.Z - radiusM) / cell));
        int cz1 = ClampAxis(Math.Floor((local.Z + radiusM) / cell));
        var reserveCenter = WorldReserve.GetCenter(universeSeed);
        var cache = new RawCache();
        var cellList = new List<RockRecord>();
        var inRange = new List<RockRecord>();
        double radiusSq = radiusM * radiusM;

        for (int ix = cx0; ix <= cx1; ix++)
        {
            for (int iy = cy0; iy <= cy1; iy++)
            {
                for (int iz = cz0; iz <= cz1; iz++)
                {
                    cellList.Clear();
                    // Band 0 only: no other band generates rocks.
                    ListForCell(formation, 0, EncodeCell(ix, iy, iz), cache, cellList, in reserveCenter);
                    for (int i = 0; i < cellList.Count; i++)
                    {
                        // The sphere test runs in world space on built rocks; the cell box only
                        // bounds which cells to generate.
                        var offset = position.DeltaTo(cellList[i].Position);
                        if (offset.LengthSquared <= radiusSq)
                        {
                            inRange.Add(cellList[i]);
                        }
                    }
                }
            }
        }

        inRange.Sort(CompareByKey);
        into.AddRange(inRange);
    }

    /// <summary>
    ///     Generate every rock of a formation over a formation-local cell box, sorted by address key so the method
    ///     itself is deterministic.
    /// </summary>
    public static void ListCells(ulong universeSeed, FormationRecord formation, int x0, int x1, int y0, int y1, int z0,
        int z1, List<RockRecord> into)
    {
        if (formation == null)
        {
            throw new ArgumentNullException(nameof(formation));
        }

        if (into == null)
        {
            throw new ArgumentNullException(nameof(into));
        }

        var reserveCenter = WorldReserve.GetCenter(universeSeed);
        var cache = new RawCache();
        var kept = new List<RockRecord>();

        // One raw cache across the whole box, so neighbor cells are drawn once.
        for (int ix = x0; ix <= x1; ix++)
        {
            for (int iy = y0; iy <= y1; iy++)
            {
                for (int iz = z0; iz <= z1; iz++)
                {
                    // EncodeCell throws for a box reaching past -512..511, so callers must keep
                    // the box in range.
                    ListForCell(formation, 0, EncodeCell(ix, iy, iz), cache, kept, in reserveCenter);
                }
            }
        }

        kept.Sort(CompareByKey);
        into.AddRange(kept);
    }

    private static int ClampAxis(double v)
    {
        double lo = -AxisOffset;
        double hi = AxisOffset - 1;
        if (v < lo)
        {
            return (int)lo;
        }

        // The double is floored before the cast, so truncation here only drops an integral value's
        // fraction of zero.
        return v > hi ? (int)hi : (int)v;
    }

    /// <summary>
    /// Ordinal comparison keeps the order the same on every machine and culture, which the shared
    /// server/client ids need.
    /// </summary>
    internal static int CompareByKey(RockRecord a, RockRecord b) =>
        String.CompareOrdinal(a.Address.ToKey(), b.Address.ToKey());

    // "Higher priority" for the exclusion step: the smaller candidate seed wins, then the smaller cell index, then
    // the smaller candidate index.
    private static bool HasPriority(Candidate a, Candidate b)
    {
        if (a.Seed != b.Seed)
        {
            // Seeds are hashes, so they order rocks in an even, position-free way; cell and index
            // only break the rare tie. A total order means of any two crowding rocks, exactly one
            // can drop the other.
            return a.Seed < b.Seed;
        }

        if (a.CellIndex != b.CellIndex)
        {
            return a.CellIndex < b.CellIndex;
        }

        return a.Index < b.Index;
    }

    private static List<Candidate> Raw(FormationRecord f, int band, int ix, int iy, int iz, RawCache cache,
        in WorldPos reserveCenter)
    {
        int cellIndex = EncodeCell(ix, iy, iz);
        // The cache is keyed by cell only, so it is valid only for one formation and band; every
        // caller builds a new cache per formation.
        if (!cache.Cells.TryGetValue(cellIndex, out var list))
        {
            list = new List<Candidate>();
            RawCandidates(f, band, ix, iy, iz, list, in reserveCenter);
            cache.Cells.Add(cellIndex, list);
        }

        return list;
    }

    // Candidate order is fixed by (formation, band, cell) alone: the rng is seeded by the versioned cell key, rolls
    // the count, then each candidate's position; size and mesh come from the candidate's own seed.
    private static void RawCandidates(FormationRecord f, int band, int ix, int iy, int iz, List<Candidate> into,
        in WorldPos reserveCenter)
    {
        // Only band 0 is generated; other bands always return an empty list.
        if (band != 0)
        {
            return;
        }

        int cellIndex = EncodeCell(ix, iy, iz);
        // Hashing with the version marker means changing FieldVersion reshuffles every field at
        // once.
        ulong cellSeed = Hash64.Mix(f.Seed, FieldVersion, band, cellIndex);
        // Made before the station-field branch but used only by the ordinary field path; the
        // station path passes cellSeed on instead.
        var rng = new DeterministicRng(cellSeed);

        if (f.Kind == FormationKind.StationField)
        {
            StationFieldCandidates(f, ix, iy, iz, cellIndex, cellSeed, into);
            return;
        }

        // The count is the whole part of the density per cell plus one more by the fractional part's odds.
        int densityN = DensityPermille(f);
        // Example: density 2.3 gives 2300 permille, so two rocks plus a third with 300-in-1000
        // odds. The count draw comes first, so moving it would shift every position.
        int countMax = densityN / 1000 + (rng.NextInt(0, 1000) < densityN % 1000 ? 1 : 0);
        int cellMm = CellSizeMm;
        // Checked once per cell; when the formation cannot reach the reserve at all, the per-rock
        // world transform is skipped.
        bool mayReach = WorldReserve.CouldReach(in reserveCenter, in f.Center, f.OuterRadiusM,
            LargestRockRadiusM());
        for (int i = 0; i < countMax; i++)
        {
            // Positions fill the cell half-open: cell ix spans [ix * 512000, (ix + 1) * 512000)
            // mm.
            long lx = (long)ix * cellMm + rng.NextInt(0, cellMm);
            long ly = (long)iy * cellMm + rng.NextInt(0, cellMm);
            long lz = (long)iz * cellMm + rng.NextInt(0, cellMm);
            // Each rock's own seed comes from the cell seed and its draw index, so size and mesh
            // do not consume the position stream.
            ulong seed = Hash64.Mix(cellSeed, i);
            var inner = new DeterministicRng(Hash64.Mix(seed, FieldVersion));
            int size = RollSize(ref inner);
            int meshIndex = inner.NextInt(0, MeshCount);
            long radiusMm = WorldConstants.RockRadiusMmForSize(meshIndex, size);
            // A rejected candidate still used its position draws and keeps its index, so surviving
            // indices stay stable but need not run 0..n-1.
            if (!InShape(f, lx, ly, lz, radiusMm))
            {
                continue;
            }

            // A rock that would overlap the reserve is dropped before the exclusion step, so it never suppresses
            // its neighbors.
            if (mayReach)
            {
                ref readonly var pos = ref f.Center;
                var world = pos.Offset(Rotate(f.Orientation, new Vec3d(lx / 1000.0, ly / 1000.0, lz / 1000.0)));
                if (WorldReserve.IsReserved(in reserveCenter, in world, radiusMm / 1000.0))
                {
                    continue;
                }
            }

            into.Add(new Candidate
            {
                CellIndex = cellIndex,
                Index = i,
                X = lx,
                Y = ly,
                Z = lz,
                RadiusMm = radiusMm,
                Size = size,
                Mesh = meshIndex,
                Seed = seed
            });
        }
    }

    /// <summary>
    ///     The spaced point layout of a station field, computed once per formation seed.
    /// </summary>
    internal static StationFieldLayout GetStationField(ulong formationSeed)
    {
        // Locked because server and client threads may share this static dictionary; the build
        // runs under the lock so one seed is never built twice.
        lock (StationFieldCache)
        {
            if (!StationFieldCache.TryGetValue(formationSeed, out var cached))
            {
                cached = BuildStationField(formationSeed);
                StationFieldCache.Add(formationSeed, cached);
            }

            return cached;
        }
    }

    /// <summary>Smallest n with n*n*n >= <paramref name="value" />.</summary>
    private static long CeilCubeRoot(long value)
    {
        long lo = 0;
        // A search bound of 2,000,000: 2e6 cubed is 8e18, just under long.MaxValue, so mid cubed
        // never overflows.
        long hi = 2000000; // n*n*n crosses a long at n ~ 2.1M.
        while (lo < hi)
        {
            long mid = (lo + hi) / 2;
            if (mid * mid * mid >= value)
            {
                hi = mid;
            }
            else
            {
                lo = mid + 1;
            }
        }

        return lo;
    }

    // A station field: 10..50 points at least a rolled spacing apart, kept out of a 400 m core and placed in one of
    // three shapes -- a ball (0), a flat disc (1) or three overlapping lobes (2). The outer radius grows with the
    // point count and spacing so the points fit.
    private static StationFieldLayout BuildStationField(ulong formationSeed)
    {
        var rng = new DeterministicRng(Hash64.Mix(formationSeed, FieldVersion, StationFieldSalt));
        int count = rng.NextInt(10, 51);
        int spacingM = rng.NextInt(300, 601);
        int shape = rng.NextInt(0, 3);
        long innerM = 400;
        // Per-shape fill factor in percent, scaling the point volume up to the outer radius;
        // smaller values make a larger field.
        long packingPercent = shape == 0 ? 419L : shape == 1 ? 126L : 110L;
        long spacingCubed = (long)spacingM * spacingM * spacingM;
        // Volume budget: count * 3 * spacing^3 scaled by 100/packing, plus the core's inner^3.
        // Example: 10 points, 300 m spacing, ball (419): 10*3*27e6*100/419 + 64e6 ≈ 257.3e6, so
        // outerM = 637.
        long outerM = CeilCubeRoot(count * 3L * spacingCubed * 100L / packingPercent + innerM * innerM * innerM);
        long outerMm = outerM * 1000L;
        long innerMm = innerM * 1000L;
        long spacingMm = spacingM * 1000L;
        // Lobes can poke past the outer radius, so the sampling cube grows by 5% for that shape;
        // +1 m covers rounding.
        long extentM = (shape == 2 ? outerM * 105L / 100L : outerM) + 1L;
        int extentMm = (int)(extentM * 1000L);
        long lobeRadiusMm = outerMm * 45L / 100L;

        var lobeX = new long[3];
        var lobeY = new long[3];
        var lobeZ = new long[3];
        if (shape == 2)
        {
            // Lobe centres are drawn inside a sphere of 60% of the outer radius; each lobe has a
            // 45% radius.
            int lobeReach = (int)(outerMm * 60L / 100L);
            int placed = 0;
            // Rejection sampling from the cube; about half of draws land in the sphere, so this
            // ends quickly.
            while (placed < 3)
            {
                long lx = rng.NextInt(-lobeReach, lobeReach + 1);
                long ly = rng.NextInt(-lobeReach, lobeReach + 1);
                long lz = rng.NextInt(-lobeReach, lobeReach + 1);
                if (lx * lx + ly * ly + lz * lz > (long)lobeReach * lobeReach)
                {
                    continue;
                }

                lobeX[placed] = lx;
                lobeY[placed] = ly;
                lobeZ[placed] = lz;
                placed++;
            }
        }

        var xs = new List<long>();
        var ys = new List<long>();
        var zs = new List<long>();
        // Capped at 200000 tries: when spacing cannot fit the count, the layout simply holds fewer
        // points.
        for (int attempt = 0; attempt < 200000 && xs.Count < count; attempt++)
        {
            long px = rng.NextInt(-extentMm, extentMm + 1);
            long py = rng.NextInt(-extentMm, extentMm + 1);
            long pz = rng.NextInt(-extentMm, extentMm + 1);
            long distSq = px * px + py * py + pz * pz;
            if (distSq < innerMm * innerMm)
            {
                continue;
            }

            bool inside;
            if (shape == 0)
            {
                inside = distSq <= outerMm * outerMm;
            }
            else if (shape == 1)
            {
                // The disc lies in the x/z plane with a half-thickness of a fifth of the outer
                // radius, matching y as the thickness axis.
                inside = px * px + pz * pz <= outerMm * outerMm && Math.Abs(py) <= outerMm / 5L;
            }
            else
            {
                inside = false;
                for (int k = 0; k < 3 && !inside; k++)
                {
                    long ex = px - lobeX[k];
                    long ey = py - lobeY[k];
                    long ez = pz - lobeZ[k];
                    inside = ex * ex + ey * ey + ez * ez <= lobeRadiusMm * lobeRadiusMm;
                }
            }

            if (!inside)
            {
                continue;
            }

            bool spaced = true;
            for (int k = 0; k < xs.Count && spaced; k++)
            {
                long ex = px - xs[k];
                long ey = py - ys[k];
                long ez = pz - zs[k];
                // Squared distance at or above spacing squared: points exactly one spacing apart
                // are accepted.
                spaced = ex * ex + ey * ey + ez * ez >= spacingMm * spacingMm;
            }

            if (spaced)
            {
                xs.Add(px);
                ys.Add(py);
                zs.Add(pz);
            }
        }

        return new StationFieldLayout
        {
            ExtentM = (int)extentM,
            X = xs.ToArray(),
            Y = ys.ToArray(),
            Z = zs.ToArray()
        };
    }

    // The station field's points that fall in this cell, each with its own size and mesh roll.
    private static void StationFieldCandidates(FormationRecord f, int ix, int iy, int iz, int cellIndex,
        ulong cellSeed, List<Candidate> into)
    {
        var layout = GetStationField(f.Seed);
        long cellMm = CellSizeMm;
        // Layout points are already in formation-local mm, so this only filters which fall in the
        // cell, with the same half-open bounds as ordinary cells.
        long x0 = ix * cellMm;
        long y0 = iy * cellMm;
        long z0 = iz * cellMm;
        for (int i = 0; i < layout.X.Length; i++)
        {
            long x = layout.X[i];
            long y = layout.Y[i];
            long z = layout.Z[i];
            if (x < x0 || x >= x0 + cellMm || y < y0 || y >= y0 + cellMm || z < z0 || z >= z0 + cellMm)
            {
                continue;
            }

            // Index is the layout index, not a per-cell counter, so a station field's cell indices
            // can skip numbers.
            ulong seed = Hash64.Mix(cellSeed, i);
            var inner = new DeterministicRng(Hash64.Mix(seed, FieldVersion));
            int size = RollSize(ref inner);
            int meshIndex = inner.NextInt(0, MeshCount);
            into.Add(new Candidate
            {
                CellIndex = cellIndex,
                Index = i,
                X = x,
                Y = y,
                Z = z,
                RadiusMm = WorldConstants.RockRadiusMmForSize(meshIndex, size),
                Size = size,
                Mesh = meshIndex,
                Seed = seed
            });
        }
    }

    private static double LargestRockRadiusM() => MaxRadiusMm / 1000d;

    private static int DensityPermille(FormationRecord f) =>
        (int)Math.Round(f.Density * 1000d, MidpointRounding.AwayFromZero);

    // Belts and rings are annuli in the x/z plane with y as their thickness; every other formation is a ball. A
    // nonzero inner radius keeps rocks clear of it by their own radius plus the gap.
    private static bool InShape(FormationRecord f, long x, long y, long z, long radiusMm)
    {
        long outerMm = (long)f.OuterRadiusM * 1000L;
        long innerMm = (long)f.InnerRadiusM * 1000L;
        // A zero inner radius means a solid shape; otherwise the clearance grows with the rock so
        // no rock edge reaches the hole.
        long clearMm = innerMm > 0 ? innerMm + radiusMm + MinGapMm : 0L;
        if (f.Kind == FormationKind.Belt || f.Kind == FormationKind.Ring)
        {
            // Half the thickness either side of y = 0, truncated to whole mm.
            long halfThicknessMm = (long)f.ThicknessM * 1000L / 2L;
            long planarSq = x * x + z * z;
            return planarSq <= outerMm * outerMm && planarSq >= clearMm * clearMm &&
                   Math.Abs(y) <= halfThicknessMm;
        }

        long distSq = x * x + y * y + z * z;
        return distSq <= outerMm * outerMm && distSq >= clearMm * clearMm;
    }

    // Replays the candidate's size and mesh draws so the orientation roll follows them.
    private static RockRecord Build(FormationRecord f, int band, Candidate c)
    {
        var rng = new DeterministicRng(Hash64.Mix(c.Seed, FieldVersion));
        // These two draws must stay in step with RollSize and the mesh draw in RawCandidates, or
        // every orientation changes.
        RollSize(ref rng);
        rng.NextInt(0, MeshCount);
        Quatf rotation = FormationGenerator.RandomOrientation(ref rng);
        var local = new Vec3d(c.X / 1000d, c.Y / 1000d, c.Z / 1000d);
        var world = f.Center.Offset(Rotate(f.Orientation, local));
        return new RockRecord(new RockAddress(f.Address, band, c.CellIndex, c.Index), world, rotation,
            c.Size / 10f, (byte)c.Mesh, (byte)c.Size, c.RadiusMm / 1000f);
    }

    private static int RollSize(ref DeterministicRng rng) => rng.NextInt(SizeMin, SizeMax);

    internal static Vec3d Rotate(Quatf q, Vec3d v)
    {
        double qx = q.X;
        double qy = q.Y;
        double qz = q.Z;
        double qw = q.W;
        // Rotation as v + w*t + q×t with t = 2(q×v); this assumes a unit quaternion.
        double tx = 2d * (qy * v.Z - qz * v.Y);
        double ty = 2d * (qz * v.X - qx * v.Z);
        double tz = 2d * (qx * v.Y - qy * v.X);
        return new Vec3d(
            v.X + qw * tx + (qy * tz - qz * ty),
            v.Y + qw * ty + (qz * tx - qx * tz),
            v.Z + qw * tz + (qx * ty - qy * tx));
    }

    /// <summary>
    /// The conjugate undoes a unit quaternion's rotation; ListNear uses it to bring world deltas
    /// into the local frame.
    /// </summary>
    internal static Vec3d RotateInverse(Quatf q, Vec3d v) => Rotate(new Quatf(-q.X, -q.Y, -q.Z, q.W), v);

    private sealed class RawCache
    {
        public readonly Dictionary<int, List<Candidate>> Cells = new();
    }

    internal sealed class StationFieldLayout
    {
        public int ExtentM;
        public long[] X;
        public long[] Y;
        public long[] Z;
    }

    private struct Candidate
    {
        public int CellIndex;
        public int Index;
        public long X;
        public long Y;
        public long Z;
        public long RadiusMm;
        public int Size;
        public int Mesh;
        public ulong Seed;
    }
}
