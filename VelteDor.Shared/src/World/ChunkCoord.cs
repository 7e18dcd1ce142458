namespace VelteDor.Shared.World;

/// <summary>
/// The absolute chunk coordinate: the cell part of a normalized world
/// position, at 4,096 m per cell. Its key addresses the persistent spatial
/// cell.
/// </summary>
public readonly struct ChunkCoord : IEquatable<ChunkCoord>
{
    public readonly long X;
    public readonly long Y;
    public readonly long Z;

    public ChunkCoord(long x, long y, long z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public static ChunkCoord FromWorldPos(in WorldPos p)
    {
        // The position is normalised first so that sub-cell overflow carries into the cell
        // coordinates before they are read.
        var n = p.Normalized();
        return new ChunkCoord(n.Cx, n.Cy, n.Cz);
    }

    /// <summary>The world position of the chunk's own (0,0,0) sub-cell corner.</summary>
    public WorldPos Corner => WorldPos.FromCell(X, Y, Z, 0, 0, 0);

    /// <summary>The centre of the chunk (sub-cell 2,048 m on each axis).</summary>
    public WorldPos Centre => WorldPos.FromCell(X, Y, Z, 2048f, 2048f, 2048f);

    /// <summary>The key of the persistent 4,096 m spatial cell.</summary>
    public string ToKey() => WorldCellKey.For(X, Y, Z);

    public ChunkCoord Offset(int dx, int dy, int dz) => new ChunkCoord(X + dx, Y + dy, Z + dz);

    public bool Equals(ChunkCoord other) => X == other.X && Y == other.Y && Z == other.Z;

    public override bool Equals(object? obj) => obj is ChunkCoord other && Equals(other);

    /// <summary>
    /// Hashing through Mix gives the same hash on every run, unlike the default struct hash.
    /// </summary>
    public override int GetHashCode() => AddressKey.Fold(Hash64.Mix(0, X, Y, Z));

    public override string ToString() => ToKey();

    public static bool operator ==(ChunkCoord a, ChunkCoord b) => a.Equals(b);

    public static bool operator !=(ChunkCoord a, ChunkCoord b) => !a.Equals(b);

    /// <summary>
    /// The number of cells in a ring of the given radius: (2r+1)^3.
    /// radius 0 is a single cell (the origin only), radius 1 is 3^3 = 27.
    /// </summary>
    public static int RingSize(int radius) { var d = 2 * radius + 1; return d * d * d; }

    /// <summary>
    /// Writes every chunk coordinate of the ring, closest first (squared
    /// distance, then by (x, y, z)), into a caller-owned list. The offset
    /// table per radius is immutable once built, so the sort runs once per
    /// distinct radius per process, guarded by a lock.
    /// </summary>
    public static void EnumerateRing(in ChunkCoord centre, int radius, List<ChunkCoord> into)
    {
        if (into is null)
            throw new ArgumentNullException(nameof(into));
        if (radius < 0) throw new ArgumentOutOfRangeException(nameof(radius));

        var offsets = OffsetsFor(radius);
        // Offsets are flattened as x, y, z triples, so the index steps by 3.
        for (var i = 0; i < offsets.Length; i += 3)
            into.Add(new ChunkCoord(centre.X + offsets[i], centre.Y + offsets[i + 1], centre.Z + offsets[i + 2]));
    }

    /// <summary>True when this coordinate lies inside the given ring (Chebyshev).</summary>
    public bool IsWithin(in ChunkCoord other, int radius)
    {
        return Math.Abs(other.X - X) <= radius
               && Math.Abs(other.Y - Y) <= radius
               && Math.Abs(other.Z - Z) <= radius;
    }

    private static readonly Dictionary<int, int[]> _offsetCache = new();
    private static readonly object _offsetLock = new();

    private static int[] OffsetsFor(int radius)
    {
        // Lookup and build both happen under the lock, so concurrent callers never see a
        // half-built table; the cache grows with each distinct radius and is never cleared.
        lock (_offsetLock)
        {
            if (_offsetCache.TryGetValue(radius, out var cached))
                return cached;

            var dim = 2 * radius + 1;
            var all = new int[dim * dim * dim][];
            var k = 0;
            for (var dx = -radius; dx <= radius; dx++)
                for (var dy = -radius; dy <= radius; dy++)
                    for (var dz = -radius; dz <= radius; dz++)
                        all[k++] = new[] { dx, dy, dz };

            Array.Sort(all, CompareOffsets);

            var flat = new int[dim * dim * dim * 3];
            for (var i = 0; i < all.Length; i++)
            {
                flat[i * 3] = all[i][0];
                flat[i * 3 + 1] = all[i][1];
                flat[i * 3 + 2] = all[i][2];
            }

            _offsetCache[radius] = flat;
            return flat;
        }
    }

    /// <summary>
    /// Ties on squared distance are broken by x, then y, then z, which makes the order fully
    /// deterministic regardless of the sort's stability.
    /// </summary>
    private static int CompareOffsets(int[] a, int[] b)
    {
        var da = a[0] * a[0] + a[1] * a[1] + a[2] * a[2];
        var db = b[0] * b[0] + b[1] * b[1] + b[2] * b[2];
        if (da != db)
            return da.CompareTo(db);
        if (a[0] != b[0]) return a[0].CompareTo(b[0]);
        if (a[1] != b[1]) return a[1].CompareTo(b[1]);
        return a[2].CompareTo(b[2]);
    }
}
