/*
 * Holds voxel occupancy grids for modules and places them in a ship. ModuleShape keeps one flat
 * solid-cell array over an axis-aligned grid with an origin and a cubic cell size. It answers
 * point-inside tests, volume, extent and centre from that grid. Shapes come from Box for tests or
 * from Load, which reads a gzip-compressed, versioned binary file holding many shapes. Placed
 * pairs a shape, which several instances can reference, with a position, rotation, size and
 * cockpit flag. Placed never changes after construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;

namespace VelteDor.Shared.Gameplay {
    /// <summary>One module's solid/surface voxel cache.</summary>
    public sealed class ModuleShape {
        public string Name = "", Folder = "";
        /// <summary>
        /// Ox, Oy and Oz give the world-space corner of cell (0,0,0). Cell is the edge length of
        /// every cubic cell.
        /// </summary>
        public float Cell, Ox, Oy, Oz;
        public int Nx, Ny, Nz, SolidCells, SurfaceCells;
        /// <summary>
        /// Cells are stored x-fastest: cell (i,j,k) is at index i + Nx*(j + Ny*k), so the array
        /// length must equal Nx*Ny*Nz.
        /// </summary>
        public bool[] Solid = Array.Empty<bool>();

        /// <summary>
        /// Counts solid cells times one cell's volume: a 1 m Box at 0.05 m has 20³ = 8000 cells,
        /// giving 8000 × 0.000125 = 1.0 m³.
        /// </summary>
        public double VolumeM3 => SolidCells * (double)Cell * Cell * Cell;
        /// <summary>
        /// Subtracts six cells per axis, the three-cell pad that Box adds on each side.
        /// </summary>
        public (float X, float Y, float Z) Size => ((Nx - 6) * Cell, (Ny - 6) * Cell, (Nz - 6) * Cell);
        public bool Filled(double x, double y, double z) {
            // Floor rather than truncation keeps points just below the origin at index -1, so the
            // bounds check rejects them. Example for a 1 m Box at 0.05 m, where Ox = -0.65: x = 0
            // gives floor(13) = 13, an interior cell.
            int xi = (int)Math.Floor((x - Ox) / Cell);
            int yi = (int)Math.Floor((y - Oy) / Cell);
            int zi = (int)Math.Floor((z - Oz) / Cell);
            // Out-of-grid points count as empty, and the bounds test runs before the array read.
            return xi >= 0 && yi >= 0 && zi >= 0 && xi < Nx && yi < Ny && zi < Nz && Solid[xi + Nx * (yi + Ny * zi)];
        }

        /// <summary>
        /// Midpoint of the whole grid, padding included; for Box this is the origin.
        /// </summary>
        public (float X, float Y, float Z) Centre => (Ox + Nx * Cell / 2f, Oy + Ny * Cell / 2f, Oz + Nz * Cell / 2f);

        public static ModuleShape Box(string name, float sx, float sy, float sz, float cell = 0.05f) {
            var sh = new ModuleShape { Name = name, Folder = "Test", Cell = cell };
            // Sizes are rounded to whole cells, so a 1.02 m side at 0.05 m becomes 20 cells.
            int nx = (int)Math.Round(sx / cell), ny = (int)Math.Round(sy / cell), nz = (int)Math.Round(sz / cell);
            sh.Nx = nx + 6; sh.Ny = ny + 6; sh.Nz = nz + 6;
            // Centres the solid block on the origin, with three empty cells around it on every
            // side.
            sh.Ox = -sx / 2 - 3 * cell; sh.Oy = -sy / 2 - 3 * cell; sh.Oz = -sz / 2 - 3 * cell;
            sh.Solid = new bool[sh.Nx * sh.Ny * sh.Nz];
            // Fills only the interior cells 3..n+2 on each axis. SolidCells is counted per cell,
            // and SurfaceCells stays 0.
            for (int k = 3; k < nz + 3; k++)
                for (int j = 3; j < ny + 3; j++)
                    for (int i = 3; i < nx + 3; i++) { sh.Solid[i + sh.Nx * (j + sh.Ny * k)] = true; sh.SolidCells++; }
            return sh;
        }

        // ---- one-file loader -------------------------------------------------

        public static Dictionary<string, ModuleShape> Load(string path) {
            using var fs = File.OpenRead(path);
            return Load(fs);
        }

        public static Dictionary<string, ModuleShape> Load(Stream data) {
            // Keys ignore case, so names that differ only in case overwrite each other, and the
            // last one read wins.
            var dict = new Dictionary<string, ModuleShape>(StringComparer.OrdinalIgnoreCase);
            using var gz = new GZipStream(data, CompressionMode.Decompress);
            using var br = new BinaryReader(gz);
            int version = br.ReadInt32();
            if (version != 1) throw new InvalidDataException("Unknown shape file version " + version);
            int count = br.ReadInt32();
            for (int i = 0; i < count; i++) {
                var sh = new ModuleShape {
                    Name = br.ReadString(), Folder = br.ReadString(),
                    Cell = br.ReadSingle(), Ox = br.ReadSingle(), Oy = br.ReadSingle(), Oz = br.ReadSingle(),
                    Nx = br.ReadInt32(), Ny = br.ReadInt32(), Nz = br.ReadInt32(),
                    SolidCells = br.ReadInt32(), SurfaceCells = br.ReadInt32()
                };
                // A length prefix gives the byte count of the packed bitmap that follows.
                var bits = br.ReadBytes(br.ReadInt32());
                sh.Solid = new bool[sh.Nx * sh.Ny * sh.Nz];
                // Bits are packed LSB-first: voxel b is bit (b & 7) of byte b >> 3, so voxel 10 is
                // bit 2 of byte 1.
                for (int b = 0; b < sh.Solid.Length; b++) sh.Solid[b] = (bits[b >> 3] & (1 << (b & 7))) != 0;
                dict[sh.Name] = sh;
            }
            return dict;
        }
    }

    /// <summary>A module instance: its (shared) collision block + where/how it is installed.</summary>
    public sealed class Placed {
        public ModuleShape Shape { get; }
        public double X { get; }  public double Y { get; } public double Z { get; }
        public double Rx { get; } public double Ry { get; } public double Rz { get; }
        public double Size { get; }
        public bool Cockpit { get; }

        public Placed(ModuleShape Shape, double X, double Y, double Z,
                      double Rx = 0, double Ry = 0, double Rz = 0, double Size = 1.0, bool Cockpit = false) {
            // Parameter names shadow the properties, so the this. qualifier is needed on every
            // assignment.
            this.Shape = Shape; this.X = X; this.Y = Y; this.Z = Z; this.Rx = Rx; this.Ry = Ry; this.Rz = Rz; this.Size = Size; this.Cockpit = Cockpit;
        }

        /// <summary>
        /// At returns a copy moved to a new position with everything else kept, and AsCockpit
        /// returns a copy flagged as cockpit; both reference the same Shape.
        /// </summary>
        public Placed At(double x, double y, double z) => new Placed(Shape, x, y, z, Rx, Ry, Rz, Size, Cockpit);
        public Placed AsCockpit() => new Placed(Shape, X, Y, Z, Rx, Ry, Rz, Size, true);
    }
}
