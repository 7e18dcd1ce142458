namespace VelteDor.Shared.World;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

/// <summary>Deterministic dump of world generation: a fixed seed produces a fixed text and checksum, so two runs or two implementations can be diffed instead of eyeballed. This is a test/diagnostic aid — nothing here is gameplay.</summary>
public static class WorldProbe
{
    /// <summary>
    /// Seed for the fixed RNG vectors; it is independent of the universe seed, so those vectors
    /// stay constant across every dump.
    /// </summary>
    public const ulong FIXED_PROBE_SEED = 12345UL;
    public const int DEFAULT_MAX_ROCKS = 20;
    /// <summary>Radius, in meters, of the rock listing around the probe position.</summary>
    public const int PROBE_ROCK_RADIUS_M = 2500;
    /// <summary>The stats run collects rocks until it has this many (or runs out of cells).</summary>
    public const int PROBE_STATS_ROCKS = 10_000;
    /// <summary>
    /// Number of equal-width size bands in the stats line; SizeBandOf and SizeBandLow both divide
    /// by it.
    /// </summary>
    private const int SizeBands = 5;

    /// <summary>The full probe as one string, for a console run or a file. Every value is either an integer, a bit pattern, or a fixed-format fixed-point number (<see cref="WorldPos.AppendFixed"/>) — nothing goes through a culture-dependent float formatter, so the output is bit-identical on any machine. <paramref name="universeSeed"/> drives the formation/rock walk; <paramref name="around"/>/<paramref name="maxRocks"/> drive the rock listing (formation generation ignores both).</summary>
    public static string Dump(ulong universeSeed, WorldPos around, int maxRocks = DEFAULT_MAX_ROCKS)
    {
        StringBuilder sb = new(512);
        // The text is built inside Run so the checksum and the printed lines come from one pass
        // and cannot drift apart.
        ulong h = Run(universeSeed, around, maxRocks, sb);
        sb.Append("checksum=0x").Append(Hex(h)).Append('\n');
        return sb.ToString();
    }

    /// <summary>Just the checksum (no text) — the cheap way for a test to compare two runs / two implementations. <paramref name="universeSeed"/> is the only input; the probe position is the origin.</summary>
    public static ulong Checksum(ulong universeSeed)
    {
        // A null builder makes every sb?.Append a no-op, yet the hash mixes the same values, so
        // Checksum(seed) equals the checksum line of Dump(seed, origin).
        return Run(universeSeed, WorldPos.FromMeters(0, 0, 0), DEFAULT_MAX_ROCKS, null);
    }

    private static ulong Run(ulong universeSeed, WorldPos around, int maxRocks, StringBuilder? sb)
    {
        // The literal 9 is mixed in and printed as "generator=", so changing it changes every
        // checksum.
        ulong h = Hash64.Mix(0UL, 9L, (long)universeSeed);
        h = Hash64.Mix(h, around.Cx, around.Cy, around.Cz);
        // Offsets are hashed as raw float bits, so two positions that print alike but differ in
        // the last bit still give different checksums.
        h = Hash64.Mix(h, BitConverter.SingleToInt32Bits(around.Ox), BitConverter.SingleToInt32Bits(around.Oy), BitConverter.SingleToInt32Bits(around.Oz));
        sb?.Append("generator=").Append(9.ToString(CultureInfo.InvariantCulture))
            .Append(" seed=").Append(universeSeed.ToString(CultureInfo.InvariantCulture))
            .Append(" around=").Append(around.ToString()).Append('\n');

        // Fixed hash and RNG vectors.
        ulong v1 = Hash64.Mix(0UL, 0);
        ulong v2 = Hash64.Mix(1UL, 2);
        ulong v3 = Hash64.Mix(1UL, 2, 3);
        ulong v4 = Hash64.Mix(1UL, 2, 3, 4);
        // Each vector uses a fresh generator, so v5 and f6 are both the first draw from the same
        // seed.
        ulong v5 = new DeterministicRng(FIXED_PROBE_SEED).NextUInt64();
        var f6 = new DeterministicRng(FIXED_PROBE_SEED).NextFloat01();
        int v6 = BitConverter.SingleToInt32Bits(f6);
        h = Hash64.Mix(h, (long)v1, (long)v2, (long)v3);
        h = Hash64.Mix(h, (long)v4, (long)v5, v6);
        if (sb != null)
        {
            sb.Append("hash64 vectors: 0x").Append(Hex(v1)).Append(" 0x").Append(Hex(v2)).Append(" 0x").Append(Hex(v3)).Append(" 0x").Append(Hex(v4)).Append(" 0x").Append(Hex(v5)).Append(' ');
            WorldPos.AppendFixed(sb, f6, 8);
            sb.Append(" (bits 0x").Append(((uint)v6).ToString("X8", CultureInfo.InvariantCulture)).Append(')').Append('\n');
        }

        // Wire round-trip self-test: origin + (p - origin) through a float delta recovers p.
        WorldPos path1SelfTestO = WorldPos.FromMeters(123456.5d, -7890.25d, 42d);
        // Origin to itself: the delta is zero, so this checks the trivial case before the 4000 m
        // and mixed-sign ones.
        h = SelfTestRoundTrip(h, sb, path1SelfTestO, path1SelfTestO);
        WorldPos h1 = path1SelfTestO.Offset(new Vec3d(4000d, 0d, 0d));
        // 4000 m along x is just under the 4096 m cell edge used in WorldPosConvert, so the result
        // stays close to a cell boundary.
        h = SelfTestRoundTrip(h, sb, path1SelfTestO, h1);
        h = SelfTestRoundTrip(h, sb, path1SelfTestO, path1SelfTestO.Offset(new Vec3d(-10d, 3000d, -2500d)));

        List<FormationRecord> formations = new();
        FormationGenerator.ListForSystem(universeSeed, FormationGenerator.HomeSystem, formations);
        h = Hash64.Mix(h, formations.Count);
        sb?.Append("formations system=").Append(FormationGenerator.HomeSystem.ToKey()).Append(" count=").Append(formations.Count.ToString(CultureInfo.InvariantCulture)).Append('\n');
        for (int i = 0; i < formations.Count; i++)
        {
            h = AppendFormation(h, sb, formations[i]);
        }

        List<RockRecord> rocks = new();
        for (int i = 0; i < formations.Count; i++)
        {
            // Rocks from all formations collect into one list and are sorted afterwards, so the
            // formation order does not affect the listing.
            RockGenerator.ListNear(universeSeed, formations[i], around, PROBE_ROCK_RADIUS_M, rocks);
        }
        // Sorting by key makes the first maxRocks entries stable whatever order ListNear returned
        // them in.
        rocks.Sort(RockGenerator.CompareByKey);
        // A negative maxRocks is clamped to 0, and the count is capped at what was found; found
        // and listed are hashed even when the listing is cut short.
        int listed = Math.Min(Math.Max(maxRocks, 0), rocks.Count);
        h = Hash64.Mix(h, rocks.Count, listed);
        sb?.Append("rocks near=").Append(PROBE_ROCK_RADIUS_M.ToString(CultureInfo.InvariantCulture)).Append(" found=").Append(rocks.Count.ToString(CultureInfo.InvariantCulture))
            .Append(" listed=").Append(listed.ToString(CultureInfo.InvariantCulture)).Append('\n');
        for (int i = 0; i < listed; i++)
        {
            h = AppendRock(h, sb, rocks[i]);
        }

        // Bridge view: the Home Formation's rocks as real ids (starting at 1,000,000) with their element assignment.
        IReadOnlyList<RockRecord> bridgeRocks = RockIdBridge.ListHomeRocks(universeSeed);
        h = Hash64.Mix(h, bridgeRocks.Count);
        for (int i = 0; i < bridgeRocks.Count; i++)
        {
            RockAddress a = bridgeRocks[i].Address;
            // The ids are 1,000,000 plus the list position, so the bridge list's order is part of
            // the checksum.
            h = Hash64.Mix(h, 1000000 + i, a.Formation.Index, a.CellIndex, a.Index);
            h = Hash64.Mix(h, (long)RockElementPlaceholder.MaterialDefinitionId(universeSeed, a));
        }
        if (sb != null)
        {
            sb.Append("bridge home_rocks=").Append(bridgeRocks.Count.ToString(CultureInfo.InvariantCulture))
                .Append(" ids=").Append(1000000.ToString(CultureInfo.InvariantCulture)).Append("..").Append((1000000 + bridgeRocks.Count - 1).ToString(CultureInfo.InvariantCulture));
            if (bridgeRocks.Count > 0)
            {
                RockAddress first = bridgeRocks[0].Address;
                RockAddress last = bridgeRocks[bridgeRocks.Count - 1].Address;
                sb.Append(" first=").Append(first.ToKey()).Append(" element=").Append(RockElementPlaceholder.MaterialDefinitionId(universeSeed, first).ToString(CultureInfo.InvariantCulture))
                    .Append(" last=").Append(last.ToKey()).Append(" element=").Append(RockElementPlaceholder.MaterialDefinitionId(universeSeed, last).ToString(CultureInfo.InvariantCulture));
            }
            sb.Append('\n');
        }

        h = AppendStats(h, sb, universeSeed);
        return h;
    }

    private static ulong AppendFormation(ulong h, StringBuilder? sb, FormationRecord f)
    {
        float[] floats = new float[]
        {
            f.Center.Ox, f.Center.Oy, f.Center.Oz, f.OuterRadiusM, f.InnerRadiusM, f.ThicknessM,
            f.Density, f.RockScaleMin, f.RockScaleMax, f.Orientation.X, f.Orientation.Y, f.Orientation.Z, f.Orientation.W, f.AngularSpeedRadPerSec,
        };
        // Enum and seed fields are hashed as integers; the float fields below are hashed by their
        // bits, in array order.
        h = Hash64.Mix(h, (long)f.Kind, (long)f.Motion, f.OreProfileId, (long)f.Seed);
        h = Hash64.Mix(h, f.Center.Cx, f.Center.Cy, f.Center.Cz);
        for (int i = 0; i < floats.Length; i++)
        {
            h = Hash64.Mix(h, BitConverter.SingleToInt32Bits(floats[i]));
        }
        if (sb == null) return h;
        sb.Append("formation ").Append(f.Address.ToKey()).Append(" kind=").Append(f.Kind.ToString()).Append(" center=").Append(f.Center.ToString())
            .Append(" outer="); WorldPos.AppendFixed(sb, f.OuterRadiusM);
        sb.Append(" inner="); WorldPos.AppendFixed(sb, f.InnerRadiusM);
        sb.Append(" thick="); WorldPos.AppendFixed(sb, f.ThicknessM);
        sb.Append(" density="); WorldPos.AppendFixed(sb, f.Density);
        sb.Append(" scale="); WorldPos.AppendFixed(sb, f.RockScaleMin);
        sb.Append('-'); WorldPos.AppendFixed(sb, f.RockScaleMax);
        sb.Append(" orient=("); WorldPos.AppendFixed(sb, f.Orientation.X, 6);
        sb.Append(','); WorldPos.AppendFixed(sb, f.Orientation.Y, 6);
        sb.Append(','); WorldPos.AppendFixed(sb, f.Orientation.Z, 6);
        sb.Append(','); WorldPos.AppendFixed(sb, f.Orientation.W, 6);
        sb.Append(") motion=").Append(f.Motion.ToString()).Append(" ang=");
        WorldPos.AppendFixed(sb, f.AngularSpeedRadPerSec);
        sb.Append(" ore=").Append(f.OreProfileId.ToString(CultureInfo.InvariantCulture)).Append(" seed=0x").Append(Hex(f.Seed));
        sb.Append(" bits=");
        for (int i = 0; i < floats.Length; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append(((uint)System.BitConverter.SingleToInt32Bits(floats[i])).ToString("X8", CultureInfo.InvariantCulture));
        }
        sb.Append('\n');
        return h;
    }

    private static ulong AppendRock(ulong h, StringBuilder? sb, RockRecord r)
    {
        float[] floats = new float[]
        {
            r.Position.Ox, r.Position.Oy, r.Position.Oz, r.Scale, r.Rotation.X, r.Rotation.Y, r.Rotation.Z, r.Rotation.W, r.RadiusM,
        };
        h = Hash64.Mix(h, (long)r.Address.Band, r.Address.CellIndex, r.Address.Index);
        h = Hash64.Mix(h, r.Position.Cx, r.Position.Cy, r.Position.Cz);
        h = Hash64.Mix(h, r.MeshIndex, r.Size);
        for (int i = 0; i < floats.Length; i++)
        {
            h = Hash64.Mix(h, BitConverter.SingleToInt32Bits(floats[i]));
        }
        if (sb == null) return h;
        sb.Append(r.Address.ToKey()).Append(" pos=").Append(r.Position.ToString()).Append(" scale="); WorldPos.AppendFixed(sb, r.Scale);
        sb.Append(" mesh=").Append(r.MeshIndex.ToString(CultureInfo.InvariantCulture)).Append(" size=").Append(r.Size.ToString(CultureInfo.InvariantCulture));
        sb.Append(" rot=("); WorldPos.AppendFixed(sb, r.Rotation.X, 6);
        sb.Append(','); WorldPos.AppendFixed(sb, r.Rotation.Y, 6);
        sb.Append(','); WorldPos.AppendFixed(sb, r.Rotation.Z, 6);
        sb.Append(','); WorldPos.AppendFixed(sb, r.Rotation.W, 6);
        sb.Append(") radius="); WorldPos.AppendFixed(sb, r.RadiusM);
        sb.Append(" bits=");
        for (int i = 0; i < floats.Length; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append(((uint)System.BitConverter.SingleToInt32Bits(floats[i])).ToString("X8", CultureInfo.InvariantCulture));
        }
        sb.Append('\n');
        return h;
    }

    /// <summary>Stats over a synthetic field formation at the origin: cell slabs along x are scanned until <see cref="PROBE_STATS_ROCKS"/> rocks are collected. The size-band distribution and the minimum surface gap between neighbouring rocks both go into the checksum, so a change to rock sizes or spacing shows up there.</summary>
    private static ulong AppendStats(ulong h, StringBuilder? sb, ulong universeSeed)
    {
        FormationRecord home = new()
        {
            Address = new FormationAddress(FormationGenerator.HomeSystem, -1),
            Kind = FormationKind.Field,
            Center = WorldPos.FromMeters(0, 0, 0),
            Orientation = new VelteDor.Shared.Protocol.Quatf(0f, 0f, 0f, 1f),
            OuterRadiusM = 20000f,
            InnerRadiusM = 0f,
            ThicknessM = 40000f,
            Density = 1f,
            RockScaleMin = WorldConstants.RockSizeMultiplier(0),
            RockScaleMax = WorldConstants.RockSizeMultiplier(4),
            Motion = FormationMotion.Static,
            AngularSpeedRadPerSec = 0f,
            OreProfileId = 0,
            Seed = Hash64.Mix(universeSeed, 9029589358589279639L, -1L),
        };

        // The stats scan covers cells -20..19 on each axis, taken as one x slab at a time, and
        // stops early once PROBE_STATS_ROCKS rocks are collected.
        const int statsCellHalf = 20;
        List<RockRecord> statsRocks = new(PROBE_STATS_ROCKS);
        List<RockRecord> statsScratch = new();
        for (int cellX = -statsCellHalf; cellX < statsCellHalf && statsRocks.Count < PROBE_STATS_ROCKS; cellX++)
        {
            statsScratch.Clear();
            RockGenerator.ListCells(universeSeed, home, cellX, cellX, -statsCellHalf, statsCellHalf - 1, -statsCellHalf, statsCellHalf - 1, statsScratch);
            // The cap is checked per rock too, so the last slab can be cut part-way and the count
            // is exactly PROBE_STATS_ROCKS whenever enough cells exist.
            for (int i = 0; i < statsScratch.Count && statsRocks.Count < PROBE_STATS_ROCKS; i++)
            {
                statsRocks.Add(statsScratch[i]);
            }
        }
        int[] sizeBands = new int[SizeBands];
        for (int i = 0; i < statsRocks.Count; i++)
        {
            sizeBands[SizeBandOf(statsRocks[i].Size)]++;
        }
        int reach = RockGenerator.ReachCells;
        // Rocks are indexed by cell, so the gap search only looks at cells within ReachCells of
        // each rock rather than comparing every pair.
        Dictionary<int, List<int>> byCell = new();
        for (int i = 0; i < statsRocks.Count; i++)
        {
            if (!byCell.TryGetValue(statsRocks[i].Address.CellIndex, out List<int>? slot))
            {
                slot = new List<int>();
                byCell.Add(statsRocks[i].Address.CellIndex, slot);
            }
            slot.Add(i);
        }
        // Each pair is measured once, from its lower index.
        double minGap = double.MaxValue;
        for (int i = 0; i < statsRocks.Count; i++)
        {
            RockGenerator.DecodeCell(statsRocks[i].Address.CellIndex, out int cx, out int cy, out int cz);
            for (int dx = -reach; dx <= reach; dx++)
            {
                for (int dy = -reach; dy <= reach; dy++)
                {
                    for (int dz = -reach; dz <= reach; dz++)
                    {
                        int nx = cx + dx, ny = cy + dy, nz = cz + dz;
                        // Neighbour coordinates outside the axis range are skipped before
                        // encoding, so EncodeCell only ever gets valid cells.
                        if (!RockGenerator.InAxisRange(nx) || !RockGenerator.InAxisRange(ny) || !RockGenerator.InAxisRange(nz)) continue;
                        if (!byCell.TryGetValue(RockGenerator.EncodeCell(nx, ny, nz), out List<int>? neighborIndices)) continue;
                        for (int n = 0; n < neighborIndices.Count; n++)
                        {
                            int j = neighborIndices[n];
                            if (j <= i) continue;
                            // The gap is surface to surface; a negative value means two rocks
                            // overlap.
                            double gap = statsRocks[i].Position.DistanceTo(statsRocks[j].Position) - statsRocks[i].RadiusM - statsRocks[j].RadiusM;
                            if (gap < minGap) minGap = gap;
                        }
                    }
                }
            }
        }
        h = Hash64.Mix(h, statsRocks.Count);
        for (int band = 0; band < sizeBands.Length; band++)
        {
            h = Hash64.Mix(h, band, sizeBands[band]);
        }
        h = Hash64.Mix(h, System.BitConverter.DoubleToInt64Bits(minGap));
        if (sb != null)
        {
            sb.Append("STATS rocks=").Append(statsRocks.Count.ToString(CultureInfo.InvariantCulture));
            for (int band = 0; band < sizeBands.Length; band++)
            {
                sb.Append(" size").Append(SizeBandLow(band).ToString(CultureInfo.InvariantCulture)).Append('-').Append((SizeBandLow(band + 1) - 1).ToString(CultureInfo.InvariantCulture)).Append('=').Append(sizeBands[band].ToString(CultureInfo.InvariantCulture))
                    .Append('(');
                // Basis points, so a percentage prints with two decimals using integers only; for
                // example 2345 of 10000 gives bp 2345, printed as 23.45%.
                long bp = statsRocks.Count == 0 ? 0L : ((long)sizeBands[band] * 10000L) / statsRocks.Count;
                sb.Append((bp / 100L).ToString(CultureInfo.InvariantCulture)).Append('.').Append((bp % 100L).ToString("D2", CultureInfo.InvariantCulture)).Append("%)");
            }
            sb.Append(" min_gap=");
            WorldPos.AppendFixed(sb, minGap);
            sb.Append(" bits=").Append(((ulong)System.BitConverter.DoubleToInt64Bits(minGap)).ToString("X16", CultureInfo.InvariantCulture)).Append('\n');
        }

        return h;
    }

    /// <summary>
    /// Width of the size range, starting at 5; SizeBandOf gives (size-5)*5/46, for example size 50
    /// gives 225/46 = band 4.
    /// </summary>
    private static int SizeRange => 46;

    /// <summary>Which of the <see cref="SizeBands"/> equal-width size bands a rock size falls in.</summary>
    private static int SizeBandOf(int size) => ((size - 5) * SizeBands) / SizeRange;

    /// <summary>Inverse of <see cref="SizeBandOf"/> for the lower edge of a band (for the human-readable stats line; not persisted anywhere).</summary>
    private static int SizeBandLow(int band) => 5 + (band * SizeRange + SizeBands - 1) / SizeBands;

    /// <summary>Round trip of <paramref name="p"/> through a float-widened delta from <paramref name="origin"/>: the rebuilt cell must match exactly and each offset component must lie within 1 cm. A failing round trip is printed rather than thrown, and its outcome goes into the checksum.</summary>
    private static ulong SelfTestRoundTrip(ulong h, StringBuilder? sb, WorldPos origin, WorldPos p)
    {
        Vec3d delta = origin.DeltaTo(p);
        // The casts to float mimic a wire send; the test passes when float precision on a delta of
        // a few km stays within 1 cm.
        Vec3d wire = new((float)delta.X, (float)delta.Y, (float)delta.Z);
        WorldPos rebuilt = origin.Offset(wire);
        bool ok = rebuilt.Cx == p.Cx && rebuilt.Cy == p.Cy && rebuilt.Cz == p.Cz
            && System.Math.Abs(rebuilt.Ox - p.Ox) <= 0.01f && System.Math.Abs(rebuilt.Oy - p.Oy) <= 0.01f && System.Math.Abs(rebuilt.Oz - p.Oz) <= 0.01f;
        sb?.Append("SELF-TEST origin=").Append(origin.ToString()).Append(" p=").Append(p.ToString()).Append(" roundtrip=").Append(rebuilt.ToString()).Append(ok ? " ok" : " FAIL").Append('\n');
        // Only the rebuilt cell and the pass flag are hashed, not the offsets, so float noise
        // within tolerance does not change the checksum.
        return Hash64.Mix(h, rebuilt.Cx, rebuilt.Cy, rebuilt.Cz, ok ? 1 : 0);
    }

    /// <summary>16 zero-padded, uppercase hex digits of a 64-bit value, fixed width so the checksum line is visually comparable across runs (culture-independent).</summary>
    private static string Hex(ulong v) => v.ToString("X16", CultureInfo.InvariantCulture);
}
