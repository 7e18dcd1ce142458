using VelteDor.Shared.World;

namespace VelteDor.Shared.Combat;

/// <summary>
/// Safe zones: spheres around stations where no weapon may fire. The server registers each
/// zone centre once it knows the station positions of its universe.
/// </summary>
public static class CombatSafeZone
{
    /// <summary>Radius of a safe zone around its centre, in metres.</summary>
    public const double RadiusM = 1000.0;

    private static readonly object Lock = new();
    private static WorldPos[] _centers = [];

    public static void AddCenter(in WorldPos center)
    {
        lock (Lock)
            _centers = [.. _centers, center];
    }

    public static void ClearCenters()
    {
        lock (Lock)
            _centers = [];
    }

    public static bool IsInside(in WorldPos position)
    {
        foreach (var c in _centers)
        {
            if (position.DistanceTo(c) <= RadiusM)
                return true;
        }
        return false;
    }

    /// <summary>Combat is blocked when either the attacker or the target is inside a zone.</summary>
    public static bool BlocksCombat(in WorldPos attacker, in WorldPos target)
        => IsInside(attacker) || IsInside(target);
}
