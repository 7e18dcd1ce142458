namespace VelteDor.Shared.World;

/// <summary>
/// A gravity source: a planet at <see cref="Center"/> whose mass-lock radius
/// comes from its <see cref="PlanetGameplay"/>, or a system star whose
/// mass-lock radius is set directly.
/// </summary>
public sealed class GravityBody
{
    public readonly string Key;
    public readonly WorldPos Center;
    /// <summary>
    /// Left default for a star; MassLockRadiusM never reads it when IsStar is true.
    /// </summary>
    public readonly PlanetGameplay Gameplay;

    /// <summary>True for the system star; false for a planet.</summary>
    public readonly bool IsStar;

    private readonly float _starMassLockRadiusM;

    /// <summary>A planet: mass-lock radius comes from its gameplay.</summary>
    public GravityBody(string key, in WorldPos center, in PlanetGameplay gameplay)
    {
        Key = key;
        Center = center;
        Gameplay = gameplay;
        IsStar = false;
    }

    /// <summary>The system star: mass-lock radius is set directly.</summary>
    private GravityBody(string key, in WorldPos center, float starMassLockRadiusM)
    {
        Key = key;
        Center = center;
        IsStar = true;
        _starMassLockRadiusM = starMassLockRadiusM;
    }

    /// <summary>
    /// The star constructor is private so that a star can only be made through this named factory.
    /// </summary>
    public static GravityBody ForStar(string key, in WorldPos center, float massLockRadiusM)
    {
        return new GravityBody(key, center, massLockRadiusM);
    }

    /// <summary>Mass-lock radius in meters ‚Äî the star's own or the planet's gameplay value.</summary>
    public float MassLockRadiusM => IsStar ? _starMassLockRadiusM : Gameplay.MassLockRadiusM;
}
