namespace VelteDor.Shared.Tutorial;

/// <summary>
/// Shared constants for the bradazo tutorial encounter.
/// Map coordinates (2000, 2000, 2000) with 100m spawn radius for new accounts.
/// </summary>
public static class TutorialConstants
{
    // Tutorial center point on each axis for new-account tutorial spawns.
    public const float SpawnCenterX = 2000f;
    public const float SpawnCenterY = 2000f;
    public const float SpawnCenterZ = 2000f;

    /// <summary>Spawn radius in meters from the tutorial center point.</summary>
    public const float SpawnRadiusMeters = 100f;

    /// <summary>Sector index used for tutorial spawn queries (single-map tutorial).</summary>
    public const int SpawnSectorId = 1;

    // Practice target — NPC enemy for target lock / destruction practice.
    public const string PracticeTargetPrefabName = "Practice Target Red";
    /// <summary>
    /// Same point as the spawn center, so the target sits at the middle of the spawn sphere.
    /// </summary>
    public const double PracticeTargetWorldX = 2000;
    public const double PracticeTargetWorldY = 2000;
    public const double PracticeTargetWorldZ = 2000;
    public const float PracticeTargetStructureHp = 100f;
    public const float PracticeTargetLifetimeSeconds = 1800f;

    /// <summary>Tutorial cruise speed in m/s used to compute the cruise percentage.</summary>
    public const float DefaultCruiseSpeedMps = 20f;

    /// <summary>Reference max speed at 100% throttle for tutorial cruise scaling.</summary>
    public const float ReferenceMaxSpeedMps = 30f;

    /// <summary>
    /// Percent of throttle that yields 20 m/s, capped at 100. For example, a 40 m/s ship gets 50,
    /// and a 15 m/s ship gets 100.
    /// </summary>
    public static float CruisePercentForMps(float maxSpeedMps)
    {
        // Zero, negative or near-zero speeds use the 30 m/s reference (66.7%) to avoid dividing by
        // zero.
        if (maxSpeedMps <= 0.01f)
            maxSpeedMps = ReferenceMaxSpeedMps;
        return (float)Math.Min(100d, DefaultCruiseSpeedMps / maxSpeedMps * 100d);
    }
}
