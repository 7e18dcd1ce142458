using System;
using System.Collections.Generic;
using VelteDor.Shared.World;

namespace VelteDor.Server.World;

/// <summary>
/// Picks a connection spawn that does not overlap an existing ship or rock.
///
/// Candidates are drawn from a shell around the reserve's centre; when none
/// is clear, the shell is widened step by step.
/// </summary>
public sealed class SpawnPointService
{
    private const int AttemptsPerRadius = 20;
    private const int MaxWidenSteps = 10;

    private readonly WorldService _world;
    private readonly Func<IReadOnlyList<WorldPos>> _occupiedPositions;
    private readonly Random _rng = new Random();

    public SpawnPointService(WorldService world, Func<IReadOnlyList<WorldPos>> occupiedPositions)
    {
        _world = world;
        _occupiedPositions = occupiedPositions;
    }

    /// <summary>
    /// True when an unoccupied spawn was found, false when it had to give up and
    /// hand back the last candidate so the login is never refused.
    /// </summary>
    public bool TryFindSpawn(out WorldPos position)
    {
        // Candidates start just past 100 m from the centre and never closer.
        const float innerMeters = 101f;
        float outerMeters = 200f;
        const float clearanceMeters = 25f;

        var center = WorldReserve.GetCenter(_world.UniverseSeed);
        var candidate = center;

        // Eleven rounds, 0 to 10, of 20 tries each: 220 attempts, with the outer edge growing from
        // 200 m to 750 m.
        for (int step = 0; step <= MaxWidenSteps; step++)
        {
            for (int i = 0; i < AttemptsPerRadius; i++)
            {
                var offset = RandomShellOffset(innerMeters, outerMeters);
                candidate = center.Offset(in offset);
                if (IsClear(in candidate, clearanceMeters))
                {
                    position = candidate;
                    return true;
                }
            }
            // Widens after the last round too, so the log below reports 50 m beyond the shell
            // actually searched.
            outerMeters += 50f;
        }

        Console.WriteLine($"[SpawnPointService] No clear spawn within {outerMeters:0}m after " +
                          $"{AttemptsPerRadius * (MaxWidenSteps + 1)} attempts; " +
                          $"using the last candidate {candidate}");
        // Falls back to the last candidate, which may overlap something; the false result tells
        // the caller.
        position = candidate;
        return false;
    }

    // Uniform by volume across the shell, so candidates don't pile up at its inner edge.
    private Vec3d RandomShellOffset(float innerM, float outerM)
    {
        double u = _rng.NextDouble();
        // Inverse of the volume distribution: with 101 m and 200 m, u = 0 gives 101 m and u = 1
        // gives 200 m.
        double r = Math.Cbrt(Math.Pow(innerM, 3) + u * (Math.Pow(outerM, 3) - Math.Pow(innerM, 3)));
        double az = _rng.NextDouble() * Math.PI * 2.0;
        // Acos of a uniform value in [-1, 1] spreads directions evenly over the sphere rather than
        // bunching at the poles.
        double pole = Math.Acos(2.0 * _rng.NextDouble() - 1.0);

        return new Vec3d(
            r * Math.Sin(pole) * Math.Cos(az),
            r * Math.Cos(pole),
            r * Math.Sin(pole) * Math.Sin(az));
    }

    private bool IsClear(in WorldPos candidate, float clearanceM)
    {
        // Fetched on every candidate, so positions reflect the latest state at the cost of one
        // call per attempt.
        var occupied = _occupiedPositions();
        for (int i = 0; i < occupied.Count; i++)
        {
            var o = occupied[i];
            // Exactly 25 m away still counts as blocked.
            if (candidate.DistanceTo(in o) <= clearanceM) return false;
        }

        if (_world.IsInsideAnyRock(in candidate)) return false;

        // Any rock within the clearance blocks the spawn.
        var shells = new List<RockRecord>();
        _world.ListRocksNear(in candidate, clearanceM, shells);
        return shells.Count == 0;
    }
}
