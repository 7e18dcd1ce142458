namespace VelteDor.Shared.World;

/// <summary>Spawn reserve: a radius around the first station, whose position derives from the universe seed, that generated bodies must keep clear of, so a player cannot spawn inside one. "Reserve" rather than "safe zone" — the word promises safety, and this is a first-spawn rule, not combat immunity.</summary>
public static class WorldReserve
{
    /// <summary>Reserve radius around the first station, in meters.</summary>
    public const float RadiusM = 100f;

    /// <summary>
    /// The reserve centre depends only on the seed, so both sides can compute it with no message.
    /// </summary>
    public static WorldPos GetCenter(ulong universeSeed) => UniverseGenerator.GetStationLocation(universeSeed);

    /// <summary>Reserve = within <see cref="RadiusM"/> (inclusive) of <paramref name="worldPosition"/>, counting the body's own radius: a body anywhere that would touch the reserve's outer edge is refused, not just one whose exact single point lands inside it. Pass the body's radius (a generated rock's <see cref="RockRecord.RadiusM"/>), or 0 for a pure point test.</summary>
    public static bool IsReserved(in WorldPos reserveCenter, in WorldPos worldPosition, double bodyRadiusM)
        => worldPosition.DistanceTo(reserveCenter) <= RadiusM + bodyRadiusM;

    /// <summary>
    /// A point test: the radius is 0, so only the centre of the body is checked.
    /// </summary>
    public static bool IsReserved(in WorldPos reserveCenter, in WorldPos worldPosition) => IsReserved(reserveCenter, worldPosition, 0.0);

    public static bool IsReserved(ulong universeSeed, in WorldPos worldPosition, double bodyRadiusM)
        => IsReserved(GetCenter(universeSeed), worldPosition, bodyRadiusM);

    public static bool IsReserved(ulong universeSeed, in WorldPos worldPosition) => IsReserved(universeSeed, worldPosition, 0.0);

    /// <summary>Could any point of a sphere (<paramref name="volumeCenter"/>, <paramref name="volumeRadiusM"/>) reach the reserve, given that no body in that sphere is larger than <paramref name="maxBodyRadiusM"/>? The caller's own gate for when a candidate needs a reserve check at all: any body that could land in the reserve must lie within that volume, so only volumes that pass need the per-body distance.</summary>
    public static bool CouldReach(in WorldPos reserveCenter, in WorldPos volumeCenter, double volumeRadiusM, double maxBodyRadiusM)
        => volumeCenter.DistanceTo(reserveCenter) - volumeRadiusM <= RadiusM + maxBodyRadiusM;

    public static bool CouldReach(ulong universeSeed, in WorldPos volumeCenter, double volumeRadiusM, double maxBodyRadiusM)
        => CouldReach(GetCenter(universeSeed), volumeCenter, volumeRadiusM, maxBodyRadiusM);
}
