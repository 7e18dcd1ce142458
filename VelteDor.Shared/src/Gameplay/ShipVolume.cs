/*
 * Measures a ship's volume by rasterising each placed module's solid interior grid into one shared
 * world grid and deciding which cells belong to the ship. Measure first finds every module's world
 * bounding box to size the grid and choose the cell edge. It then samples cell centres in each
 * module's local grid and links modules that share or nearly touch cells through a union-find over
 * the parent array. The chosen group's cells form the inside mask. A flood fill from a padding
 * corner, walled by a one-cell-thickened copy of that mask, marks outside air, and cells that are
 * neither are enclosed. Volumes are summed per cell from each module's own VolumeM3 rather than
 * from cell counts, with shared cells averaged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using VelteDor.Shared.Gameplay;

namespace VelteDor.Shared.Gameplay {
/// <summary>
/// Ship volume from the placed modules' own interior grids. Every placed module's interior grid is
/// voxel-rasterised into one world grid. Modules whose cells overlap, or lie within <see cref="Settings.TouchGapM"/>
/// of each other, are union-found into groups. The ship volume is the cockpit's group, or the largest group when
/// there is no cockpit. Modules outside it are counted as strays, and their cells are summed separately.
///
/// Air that the ship's cells seal off from the outside of the grid is reported as enclosed volume. It is credited
/// to the total at <see cref="Settings.EnclosedCredit"/>.
/// </summary>
public static class ShipVolume {
    /// <summary>
    /// The working resolution and guard rails.
    /// </summary>
    public sealed class Settings {
        /// <summary>
        /// Grid cell (m). It is raised to cbrt(bounding volume / MaxCells) when the grid would exceed MaxCells:
        /// cell = max(cell, cbrt(bb/cap)).
        /// </summary>
        public double CellM = 0.1;
        /// <summary>
        /// Cap on the number of grid cells.
        /// </summary>
        public long MaxCells = 3_000_000;
        /// <summary>
        /// Fraction of the enclosed air volume (neither ship cells nor reachable from outside) credited to the
        /// ship volume.
        /// </summary>
        public double EnclosedCredit = 0.35;
        /// <summary>
        /// Modules within this distance (m) of each other join the same group. The reach is
        /// round(TouchGapM / cell) whole cells, at least one.
        /// </summary>
        public double TouchGapM = 0.25;
    }

    /// <param name="modules">placed modules; <see cref="Placed.Cockpit"/> is the seed the ship body grows from.</param>
    public static ScaleResult Measure(IReadOnlyList<Placed> modules, Settings settings)
    {
        var clock = Stopwatch.StartNew();
        // With no modules, every figure is zero except the configured cell size.
        if (modules.Count == 0) {
            return new ScaleResult(0, 0, 0, 0, 0, settings.CellM, 0, 0);
        }
        // R holds each module's row-major rotation and band its world-space bounding box; lo and
        // hi grow into the box around all modules.
        var R = new double[modules.Count][];
        var band = new (double[] Lo, double[] Hi)[modules.Count];
        var lo = new[] {
            double.MaxValue,
            double.MaxValue,
            double.MaxValue
        };
        var hi = new[] {
            double.MinValue,
            double.MinValue,
            double.MinValue
        };
        for (var mi = 0; mi < modules.Count; mi++) {
            Placed p = modules[mi];
            var r = R[mi] = UnityEuler(p.Rx, p.Ry, p.Rz);
            var a = new[] {
                double.MaxValue,
                double.MaxValue,
                double.MaxValue
            };
            var b = new[] {
                double.MinValue,
                double.MinValue,
                double.MinValue
            };
            ModuleShape s = p.Shape;
            // Bits of k pick the low or high face on each axis, so the eight passes visit every
            // corner of the module's local grid box, scaled by Size, rotated by r and moved to the
            // module position.
            for (var k = 0; k < 8; k++) {
                double lx = (k & 1) == 0 ? s.Ox : s.Ox + s.Nx * s.Cell;
                double ly = (k & 2) == 0 ? s.Oy : s.Oy + s.Ny * s.Cell;
                double lz = (k & 4) == 0 ? s.Oz : s.Oz + s.Nz * s.Cell;
                lx *= p.Size;
                ly *= p.Size;
                lz *= p.Size;
                var q = new[] {
                    p.X + r[0] * lx + r[1] * ly + r[2] * lz, p.Y + r[3] * lx + r[4] * ly + r[5] * lz, p.Z + r[6] * lx + r[7] * ly + r[8] * lz
                };
                for (var d = 0; d < 3; d++) {
                    a[d] = Math.Min(a[d], q[d]);
                    b[d] = Math.Max(b[d], q[d]);
                }
            }
            band[mi] = (a, b);
            for (var d = 0; d < 3; d++) {
                lo[d] = Math.Min(lo[d], a[d]);
                hi[d] = Math.Max(hi[d], b[d]);
            }
        }
        // The cell edge is raised when the default would need more than MaxCells cells: for a 100
        // x 50 x 20 m box, 100000 / 3000000 has a cube root of about 0.32 m, which replaces 0.1. A
        // box that is flat on any axis has zero volume and keeps CellM.
        var cell = Math.Max(settings.CellM, Math.Cbrt((hi[0] - lo[0]) * (hi[1] - lo[1]) * (hi[2] - lo[2]) / settings.MaxCells));
        // Three empty padding cells are added on each side, so grid index i starts at world
        // coordinate lo + (i - 3) * cell.
        var gnx = (int)Math.Ceiling((hi[0] - lo[0]) / cell) + 6;
        var gny = (int)Math.Ceiling((hi[1] - lo[1]) / cell) + 6;
        var gnz = (int)Math.Ceiling((hi[2] - lo[2]) / cell) + 6;
        // Snapping lo down to a multiple of cell moves it by less than one cell, and the extra
        // cell added to each dimension below covers that shift.
        for (var d = 0; d < 3; d++) {
            lo[d] = Math.Floor(lo[d] / cell) * cell;
        }
        gnx++;
        gny++;
        gnz++;
        // field stores the owner's module index plus one, with 0 meaning empty. total is long
        // because the product of three ints can exceed int range.
        var total = (long)gnx * gny * gnz;
        var field = new int[total];
        var parent = Enumerable.Range(0, modules.Count).ToArray();
        // touch records each cell a module hits that another module already owns; filled counts
        // the cells each module stamped.
        var touch = new List<(int, int)>();
        var filled = new int[modules.Count];
        for (var m = 0; m < modules.Count; m++) {
            Placed p = modules[m];
            var r = R[m];
            (double[] ba, double[] bb) = band[m];
            // Cells to scan: the module's box converted to grid indices with the padding offset,
            // widened by one cell on each side and clamped to the grid.
            var sx = Math.Max(0, (int)((ba[0] - lo[0]) / cell) + 3 - 1);
            var ex = Math.Min(gnx - 1, (int)((bb[0] - lo[0]) / cell) + 3 + 1);
            var sy = Math.Max(0, (int)((ba[1] - lo[1]) / cell) + 3 - 1);
            var ey = Math.Min(gny - 1, (int)((bb[1] - lo[1]) / cell) + 3 + 1);
            var sz = Math.Max(0, (int)((ba[2] - lo[2]) / cell) + 3 - 1);
            var ez = Math.Min(gnz - 1, (int)((bb[2] - lo[2]) / cell) + 3 + 1);
            ModuleShape s = p.Shape;
            var solid = s.Solid;
            var nx = s.Nx;
            var ny = s.Ny;
            var nz = s.Nz;
            // k turns world metres into the module's own grid units. ix, iy and iz shift its grid
            // origin onto index 0, and stx, sty and stz are how far those local coordinates move
            // for one world cell step along x.
            var k = 1d / (p.Size * s.Cell);
            var ix = -s.Ox / s.Cell;
            var iy = -s.Oy / s.Cell;
            var iz = -s.Oz / s.Cell;
            var stx = r[0] * cell * k;
            var sty = r[1] * cell * k;
            var stz = r[2] * cell * k;
            // World x of the first cell centre in the row, measured from the module position.
            var wx0 = lo[0] + (sx - 3 + 0.5) * cell - p.X;
            var count = 0;
            for (var iz2 = sz; iz2 <= ez; iz2++) {
                var wz = lo[2] + (iz2 - 3 + 0.5) * cell - p.Z;
                for (var iy2 = sy; iy2 <= ey; iy2++) {
                    var wy = lo[1] + (iy2 - 3 + 0.5) * cell - p.Y;
                    // World-to-local uses the transpose of r, which is its inverse as a rotation,
                    // so r is read by columns here. The row start is computed once and then
                    // advanced by the steps.
                    var lbx = (r[0] * wx0 + r[3] * wy + r[6] * wz) * k + ix;
                    var lby = (r[1] * wx0 + r[4] * wy + r[7] * wz) * k + iy;
                    var lbz = (r[2] * wx0 + r[5] * wy + r[8] * wz) * k + iz;
                    var ci = sx + gnx * (iy2 + gny * iz2);
                    for (var ix2 = sx; ix2 <= ex; ix2++) {
                        // Negative coordinates are rejected before the int casts, so truncation
                        // acts as floor; solid is indexed x-fastest, like field.
                        if (!(lbx < 0 || lby < 0 || lbz < 0 || lbx >= nx || lby >= ny || lbz >= nz) && solid[(int)lbx + nx * ((int)lby + ny * (int)lbz)]) {
                            count++;
                            // The first module to reach a cell keeps it. Any later module is
                            // joined to the owner's group, and the cell is logged in touch for
                            // volume sharing.
                            if (field[ci] == 0) {
                                field[ci] = m + 1;
                            } else {
                                Union(parent, field[ci] - 1, m);
                                touch.Add((ci, m));
                            }
                        }
                        ci++;
                        lbx += stx;
                        lby += sty;
                        lbz += stz;
                    }
                }
            }
            filled[m] = count;
            // A module that hit no cell centre, such as one smaller than a cell, is stamped into
            // the cell holding its shape centre. This way every module owns at least one cell and
            // its per-cell volume has a divisor of one.
            if (count == 0) {
                (float fx, float fy, float fz) = p.Shape.Centre;
                double wx = fx * p.Size;
                double wy = fy * p.Size;
                double wz = fz * p.Size;
                var cx = (int)((p.X + r[0] * wx + r[1] * wy + r[2] * wz - lo[0]) / cell) + 3;
                var cy = (int)((p.Y + r[3] * wx + r[4] * wy + r[5] * wz - lo[1]) / cell) + 3;
                var cz = (int)((p.Z + r[6] * wx + r[7] * wy + r[8] * wz - lo[2]) / cell) + 3;
                var ci = cx + gnx * (cy + gny * cz);
                filled[m] = 1;
                if (field[ci] == 0) {
                    field[ci] = m + 1;
                } else {
                    Union(parent, field[ci] - 1, m);
                    touch.Add((ci, m));
                }
            }
        }
        // Gap reach in whole cells; at a 0.32 m cell the default 0.25 m gives round(0.78) = 1.
        var gap = Math.Max(1, (int)Math.Round(settings.TouchGapM / cell));
        // The 13 offsets with dz > 0, or dz = 0 and dy > 0, or only dx > 0, are half of the 26
        // neighbours. Union is symmetric, so checking one direction from each cell covers every
        // neighbouring pair once.
        var steps = new List<(int, int, int)>();
        for (var dz = -1; dz <= 1; dz++) {
            for (var dy = -1; dy <= 1; dy++) {
                for (var dx = -1; dx <= 1; dx++) {
                    if (dz > 0 || dz == 0 && (dy > 0 || dy == 0 && dx > 0)) {
                        steps.Add((dx, dy, dz));
                    }
                }
            }
        }
        // Beyond the immediate block, the reach extends only along the positive axes, at offsets 2
        // to gap + 1. A gap of one therefore still joins modules separated by a single empty cell
        // in a straight line.
        for (var g = 2; g <= gap + 1; g++) {
            steps.Add((g, 0, 0));
            steps.Add((0, g, 0));
            steps.Add((0, 0, g));
        }
        for (var iz = 0; iz < gnz; iz++) {
            for (var iy = 0; iy < gny; iy++) {
                for (var ix = 0; ix < gnx; ix++) {
                    var u = field[ix + gnx * (iy + gny * iz)];
                    if (u == 0) {
                        continue;
                    }
                    foreach ((var dx, var dy, var dz) in steps) {
                        var jx = ix + dx;
                        var jy = iy + dy;
                        var jz = iz + dz;
                        if (jx < 0 || jy < 0 || jz < 0 || jx >= gnx || jy >= gny || jz >= gnz) {
                            continue;
                        }
                        var v = field[jx + gnx * (jy + gny * jz)];
                        // Cells of the same module are skipped; any other owner at one of the
                        // offsets is merged into this cell's group.
                        if (v != 0 && v != u) {
                            Union(parent, u - 1, v - 1);
                        }
                    }
                }
            }
        }
        // Owned cells per group root, used to pick the ship group when no cockpit exists.
        var cells = new Dictionary<int, long>();
        for (long i = 0; i < total; i++) {
            if (field[i] == 0) {
                continue;
            }
            var c = Find(parent, field[i] - 1);
            cells[c] = cells.TryGetValue(c, out _) ? cells[c] + 1 : 1;
        }
        // The first module flagged as cockpit decides the ship group.
        var cockpit = -1;
        for (var m = 0; m < modules.Count && cockpit < 0; m++) {
            if (modules[m].Cockpit) {
                cockpit = m;
            }
        }
        int ship;
        if (cockpit >= 0) {
            ship = Find(parent, cockpit);
        } else {
            // Every module owns at least one cell, so cells is never empty here and First cannot
            // throw.
            ship = cells.OrderByDescending(p => p.Value).First().Key;
        }
        // inside marks the cells owned by any module of the ship group.
        var inside = new bool[total];
        for (long i = 0; i < total; i++) {
            if (field[i] == 0) {
                continue;
            }
            if (Find(parent, field[i] - 1) == ship) {
                inside[i] = true;
            }
        }
        // Modules outside the ship group count as strays; their cells go to looseM3 below.
        var looseModules = Enumerable.Range(0, modules.Count).Count(m => Find(parent, m) != ship);
        // The ship cells are thickened by one cell so that a one-cell crack in a hull does not let
        // the outside flood in.
        var thick = Grow(inside, gnx, gny, gnz, null);
        var outside = new bool[total];
        var queue = new Queue<int>();
        // The flood starts at the grid corner. Ship cells sit at index 2 or more on each axis and
        // their thickening at 1 or more, so cell 0 is always open. Stray module cells are not
        // walls, and the flood crosses them.
        outside[0] = true;
        queue.Enqueue(0);

        void Visit(int to)
        {
            if (outside[to] || thick[to]) {
                return;
            }
            outside[to] = true;
            queue.Enqueue(to);
        }

        // Breadth-first fill over face neighbours, recovering x, y and z from the flat index and
        // skipping moves past the grid edge.
        while (queue.Count > 0) {
            var i = queue.Dequeue();
            var cx = i % gnx;
            var cy = i / gnx % gny;
            var cz = i / (gnx * gny);
            if (cx > 0) {
                Visit(i - 1);
            }
            if (cx < gnx - 1) {
                Visit(i + 1);
            }
            if (cy > 0) {
                Visit(i - gnx);
            }
            if (cy < gny - 1) {
                Visit(i + gnx);
            }
            if (cz > 0) {
                Visit(i - gnx * gny);
            }
            if (cz < gnz - 1) {
                Visit(i + gnx * gny);
            }
        }
        // Growing outside by one cell, never into ship cells, gives back the shell the thickening
        // took, so only sealed air counts as enclosed.
        outside = Grow(outside, gnx, gny, gnz, inside);
        // Enclosed cells are those neither reached from outside nor owned by the ship group, which
        // includes stray cells sealed inside the hull.
        long enclosed = 0;
        for (long i = 0; i < total; i++) {
            if (!outside[i] && !inside[i]) {
                enclosed++;
            }
        }
        var cv = cell * cell * cell;
        // Each module's real volume, VolumeM3 times Size cubed, is spread evenly over its stamped
        // cells: VolumeM3 2 and Size 1.5 give 6.75 m3, or 0.135 per cell over 50 cells.
        var volumePerCellByModule = new double[modules.Count];
        for (var m = 0; m < modules.Count; m++) {
            volumePerCellByModule[m] = modules[m].Shape.VolumeM3 * modules[m].Size * modules[m].Size * modules[m].Size / Math.Max(1, filled[m]);
        }
        // The first touch entry for a cell seeds the owner plus the newcomer with count 2, and
        // each later entry adds one module. A cell shared by 0.135 and 0.2 modules therefore
        // averages to 0.1675 below.
        var sharedCellVolumes = new Dictionary<int, (double, int)>();
        foreach ((var c, var m) in touch) {
            sharedCellVolumes[c] = sharedCellVolumes.TryGetValue(c, out (double, int)v0) ? (v0.Item1 + volumePerCellByModule[m], v0.Item2 + 1) : (volumePerCellByModule[m] + volumePerCellByModule[field[c] - 1], 2);
        }
        // Filled and loose volumes add per-cell module volumes rather than cv, so they follow the
        // modules' stated volumes; only enclosed air is measured in grid cells.
        double filledM3 = 0, looseM3 = 0;
        for (var i = 0; i < total; i++) {
            if (field[i] == 0) {
                continue;
            }
            var cellVolumeM3 = sharedCellVolumes.TryGetValue(i, out (double, int) p) ? p.Item1 / p.Item2 : volumePerCellByModule[field[i] - 1];
            if (inside[i]) {
                filledM3 += cellVolumeM3;
            } else {
                looseM3 += cellVolumeM3;
            }
        }
        // The total adds EnclosedCredit times the enclosed air to the filled volume. The cell
        // edge, cell count and elapsed milliseconds are returned as well.
        return new ScaleResult(filledM3, enclosed * cv, filledM3 + settings.EnclosedCredit * enclosed * cv, looseM3, looseModules, cell, total, clock.Elapsed.TotalMilliseconds);
    }

    /// <summary>
    /// Returns a copy of set dilated by one cell over face neighbours. It reads only the original,
    /// so growth never cascades within a pass, and cells marked in never stay as they were.
    /// </summary>
    private static bool[] Grow(bool[] set, int nx, int ny, int nz, bool[] never)
    {
        var o = (bool[])set.Clone();
        for (var iz = 0; iz < nz; iz++) {
            for (var iy = 0; iy < ny; iy++) {
                for (var ix = 0; ix < nx; ix++) {
                    var i = ix + nx * (iy + ny * iz);
                    if (o[i] || never != null && never[i]) {
                        continue;
                    }
                    o[i] = ix > 0 && set[i - 1] || ix < nx - 1 && set[i + 1] || iy > 0 && set[i - nx] || iy < ny - 1 && set[i + nx] || iz > 0 && set[i - nx * ny] || iz < nz - 1 && set[i + nx * ny];
                }
            }
        }
        return o;
    }

    /// <summary>
    /// Unity-style Euler rotation as a row-major 3x3 matrix: Rz (roll), then Rx (pitch), then Ry (yaw). The three
    /// axis matrices are computed directly and multiplied as Ry * (Rx * Rz).
    /// </summary>
    private static double[] UnityEuler(double xDeg, double yDeg, double zDeg)
    {
        // Degrees to radians; each axis matrix below is row-major, matching how Measure reads r.
        var dx = xDeg * Math.PI / 180;
        var dy = yDeg * Math.PI / 180;
        var dz = zDeg * Math.PI / 180;
        var rx = new[] {
            1.0, 0, 0, 0, Math.Cos(dx), -Math.Sin(dx), 0, Math.Sin(dx), Math.Cos(dx)
        };
        var ry = new[] {
            Math.Cos(dy), 0, Math.Sin(dy), 0, 1.0, 0, -Math.Sin(dy), 0, Math.Cos(dy)
        };
        var rz = new[] {
            Math.Cos(dz), -Math.Sin(dz), 0, Math.Sin(dz), Math.Cos(dz), 0, 0, 0, 1.0
        };
        return Multiply(ry, Multiply(rx, rz));
    }

    /// <summary>
    /// Row-major 3x3 product: entry (i, j) is row i of a dotted with column j of b.
    /// </summary>
    private static double[] Multiply(double[] a, double[] b)
    {
        var o = new double[9];
        for (var i = 0; i < 3; i++) {
            for (var j = 0; j < 3; j++) {
                o[i * 3 + j] = a[i * 3 + 0] * b[0 + j] + a[i * 3 + 1] * b[3 + j] + a[i * 3 + 2] * b[6 + j];
            }
        }
        return o;
    }

    /// <summary>
    /// Returns the root of x, pointing each visited node at its grandparent on the way to shorten
    /// later lookups.
    /// </summary>
    private static int Find(int[] parent, int x)
    {
        for (; parent[x] != x; x = parent[x]) {
            parent[x] = parent[parent[x]];
        }
        return x;
    }

    /// <summary>
    /// Joins two groups by hanging b's root under a's root; membership is the same either way, and
    /// only the tree shape differs.
    /// </summary>
    private static void Union(int[] parent, int a, int b)
    {
        a = Find(parent, a);
        b = Find(parent, b);
        if (a != b) {
            parent[b] = a;
        }
    }
}
}
