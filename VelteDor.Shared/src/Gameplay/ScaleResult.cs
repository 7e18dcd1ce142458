/*
 * An immutable record of one measurement: filled, enclosed, scale and loose volumes in cubic
 * metres, the loose module count, the cell size, the total grid cells and the elapsed
 * milliseconds, all set once by the constructor.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelteDor.Shared.Gameplay {
    /// <summary>Result of one measurement, so every UI can show the same three numbers.</summary>
    public sealed class ScaleResult {
        /// <summary>
        /// Parameters share their names with the properties, so each assignment uses this. to reach
        /// the property.
        /// </summary>
        public ScaleResult(double FilledM3, double EnclosedM3, double ScaleM3, double LooseM3, int LooseModules,
                           double CellM, long GridCells, double Milliseconds) {
            this.FilledM3 = FilledM3; this.EnclosedM3 = EnclosedM3; this.ScaleM3 = ScaleM3; this.LooseM3 = LooseM3;
            this.LooseModules = LooseModules;
            this.CellM = CellM; this.GridCells = GridCells; this.Milliseconds = Milliseconds;
        }

        public double FilledM3 { get; } public double EnclosedM3 { get; } public double ScaleM3 { get; } public double LooseM3 { get; }
        public int LooseModules { get; }
        public double CellM { get; } public long GridCells { get; } public double Milliseconds { get; }
    }
}
