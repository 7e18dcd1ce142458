/*
 * Picks random spawn points around the fixed tutorial center and tests whether a position lies
 * near that center.
 */
using VelteDor.Shared.DropDestruction;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Tutorial;

namespace VelteDor.Shared.Tutorial;

/// <summary>
/// Picks a random spawn position inside the tutorial sphere using the same geometry as LootBox drops.
/// </summary>
public static class TutorialSpawnHelper
{
    public static Vec3f PickRandomSpawnPosition(Random rng)
    {
        var center = new Vec3f(
            TutorialConstants.SpawnCenterX,
            TutorialConstants.SpawnCenterY,
            TutorialConstants.SpawnCenterZ);
        // The radius is uniform over 0–100 m and clamped to at least 0.001 before it is passed,
        // with the center and rng, to LootBoxSpawnHelper.
        float radius = (float)rng.NextDouble() * TutorialConstants.SpawnRadiusMeters;
        if (radius < 0.001f)
            radius = 0.001f;
        return LootBoxSpawnHelper.ComputeSpawnPosition(center, radius, rng);
    }

    public static bool IsWithinTutorialRegion(Vec3f position)
    {
        float dx = position.X - TutorialConstants.SpawnCenterX;
        float dy = position.Y - TutorialConstants.SpawnCenterY;
        float dz = position.Z - TutorialConstants.SpawnCenterZ;
        float distSq = dx * dx + dy * dy + dz * dz;
        // Allows 25 m beyond the spawn radius, so any point within 125 m of the center counts.
        // Comparing squared distances avoids a square root.
        float maxR = TutorialConstants.SpawnRadiusMeters + 25f;
        return distSq <= maxR * maxR;
    }
}
