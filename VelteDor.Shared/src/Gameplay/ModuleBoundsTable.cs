namespace VelteDor.Shared.Gameplay;

/// <summary>
/// Bounding radius in millimetres of each unscaled module mesh, by module name. No module's radius
/// is recorded in this version, so every ship size falls back to its minimum.
/// </summary>
public static class ModuleBoundsTable
{
    public static readonly IReadOnlyDictionary<string, int> RadiusMm =
        new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
}
