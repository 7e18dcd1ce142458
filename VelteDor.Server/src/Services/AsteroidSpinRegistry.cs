/*
 * Keeps one spin record per asteroid per sector, with a start time, an axis and a fixed rate, so
 * every client can rotate the rock the same way from the shared start timestamp. GetOrStart
 * creates the record on first request and afterwards returns the stored one. ForSector lists the
 * records for a sector.
 */
using System.Numerics;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Server.Services;

/// <summary>Server-authoritative spin timing shared by all clients (clock sync via StartUtcMs).</summary>
public sealed class AsteroidSpinRegistry
{
    public const float DegreesPerSecond = 0.5f;

    private readonly object _lock = new();
    private readonly Dictionary<(int SectorSeed, int AsteroidId), AsteroidSpinStarted> _spins = new();

    public AsteroidSpinStarted GetOrStart(int sectorSeed, int asteroidId, out bool started)
    {
        lock (_lock)
        {
            // The first caller fixes the start time. The started flag tells the caller whether
            // this call created the record.
            if (_spins.TryGetValue((sectorSeed, asteroidId), out var existing))
            {
                started = false;
                return existing;
            }

            var axis = AxisFor(sectorSeed, asteroidId);
            var msg = new AsteroidSpinStarted
            {
                AsteroidId = asteroidId,
                StartUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                AxisX = axis.X,
                AxisY = axis.Y,
                AxisZ = axis.Z,
                DegreesPerSecond = DegreesPerSecond
            };
            _spins[(sectorSeed, asteroidId)] = msg;
            started = true;
            return msg;
        }
    }

    public List<AsteroidSpinStarted> ForSector(int sectorSeed)
    {
        lock (_lock)
        {
            var list = new List<AsteroidSpinStarted>();
            // Scans every spin, so the cost grows with the total count across all sectors.
            foreach (var (key, msg) in _spins)
            {
                if (key.SectorSeed == sectorSeed)
                    list.Add(msg);
            }

            return list;
        }
    }

    private static Vector3 AxisFor(int sectorSeed, int asteroidId)
    {
        // Multiplication binds before XOR, and integer overflow wraps in the default unchecked
        // context. A given sector and asteroid pair therefore always seeds the same sequence and
        // gets the same axis.
        var rng = new Random(sectorSeed * 73856093 ^ asteroidId * 19349663);
        Vector3 v;
        float len;
        do
        {
            v = new Vector3(
                (float)(rng.NextDouble() * 2 - 1),
                (float)(rng.NextDouble() * 2 - 1),
                (float)(rng.NextDouble() * 2 - 1));
            len = v.LengthSquared();
        } while (!(len > 0.01f) || !(len <= 1f));
        return v / MathF.Sqrt(len);
    }
}
