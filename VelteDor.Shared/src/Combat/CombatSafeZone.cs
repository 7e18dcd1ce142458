using VelteDor.Shared.World;

namespace VelteDor.Shared.Combat;

/// <summary>
/// Safe zones: spheres around stations where no weapon may fire. The server registers each
/// zone once it knows where its stations are (a station's service area, or
/// <see cref="RadiusM"/> around it).
/// </summary>
public static class CombatSafeZone
{
    /// <summary>Default radius of a safe zone around its centre, in metres.</summary>
    public const double RadiusM = 1000.0;

    private static readonly object Lock = new();
    private static (WorldPos Center, double Radius)[] _zones = [];

    public static void AddCenter(in WorldPos center, double radiusM = RadiusM)
    {
        var zone = (center, radiusM > 0 ? radiusM : RadiusM);
        lock (Lock)
            _zones = [.. _zones, zone];
    }

    public static void ClearCenters()
    {
        lock (Lock)
            _zones = [];
    }

    public static bool IsInside(in WorldPos position)
    {
        foreach (var (center, radius) in _zones)
        {
            if (position.DistanceTo(center) <= radius)
                return true;
        }
        return false;
    }

    /// <summary>Combat is blocked when either the attacker or the target is inside a zone.</summary>
    public static bool BlocksCombat(in WorldPos attacker, in WorldPos target)
        => IsInside(attacker) || IsInside(target);
}
