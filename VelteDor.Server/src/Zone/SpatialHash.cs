/*
 * Buckets entity ids into square cells on the x/z plane, so a radius query visits only nearby
 * cells. Insert files an id under the cell its position falls in, QueryRadius unions every bucket
 * in a square block of cells around the centre, and Clear empties the grid; height plays no part,
 * and results are not filtered by true distance.
 */
using System.Collections.Generic;
using VelteDor.Shared.World;

namespace VelteDor.Server.Zone;

public class SpatialHash
{
    private readonly float _cellSize;
    private readonly Dictionary<(long x, long z), HashSet<int>> _grid;

    public SpatialHash(float cellSize)
    {
        _cellSize = cellSize;
        _grid = new Dictionary<(long x, long z), HashSet<int>>();
    }

    public void Clear()
    {
        _grid.Clear();
    }

    public void Insert(int entityId, WorldPos position)
    {
        var cell = GetCell(position);
        if (!_grid.ContainsKey(cell))
            _grid[cell] = new HashSet<int>();
        _grid[cell].Add(entityId);
    }

    public HashSet<int> QueryRadius(WorldPos center, float radius)
    {
        var results = new HashSet<int>();
        // Radius 10 with cell size 4 gives ceil(2.5) = 3, so a 7 by 7 block of cells is scanned.
        int range = (int)System.Math.Ceiling(radius / _cellSize);
        var centerCell = GetCell(center);

        for (int x = -range; x <= range; x++)
        {
            for (int z = -range; z <= range; z++)
            {
                var key = (centerCell.x + x, centerCell.z + z);
                if (_grid.TryGetValue(key, out var bucket))
                {
                    results.UnionWith(bucket);
                }
            }
        }

        return results;
    }

    // Span of one world cube along an axis. The cube index and the offset
    // inside it are folded into a single coordinate before bucketing.
    private const double CubeSpan = 4096.0;

    private (long x, long z) GetCell(WorldPos position)
    {
        // Cx 2 and Ox 100 give 8292, which is cell 129 at size 64; Floor rather than a cast keeps
        // small negative values in cell -1, not 0.
        double ux = position.Cx * CubeSpan + position.Ox;
        double uz = position.Cz * CubeSpan + position.Oz;
        return ((long)System.Math.Floor(ux / _cellSize),
                (long)System.Math.Floor(uz / _cellSize));
    }
}
