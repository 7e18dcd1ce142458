namespace VelteDor.Shared.Gameplay;

/// <summary>
/// The module-name convention by which a ship hull is recorded in place of a module.
///
/// <para>A hull is named with a fixed prefix, so a single prefix test on the module name
/// tells it apart from a module of the same name.</para>
/// </summary>
public static class NpcHullNames
{
    /// <summary>
    /// The match in IsHull is ordinal and case-sensitive, so "NPC:" is not treated as a hull.
    /// </summary>
    public const string Prefix = "npc:";

    /// <summary>Hull prefabs live under this directory, one per "npc:&lt;Brand&gt;/&lt;Ship&gt;" name.</summary>
    public const string ResourceRoot = "Prefabs/NpcShips/";

    public static bool IsHull(string moduleName)
    {
        return moduleName != null && moduleName.StartsWith(Prefix, System.StringComparison.Ordinal);
    }

    /// <summary>
    /// Brand "Okamura" with ship "Tail" gives "npc:Okamura/Tail". Neither part is checked, so a "/"
    /// inside brand adds a path level.
    /// </summary>
    public static string For(string brand, string ship)
    {
        return Prefix + brand + "/" + ship;
    }

    public static string KeyOf(string hullName)
    {
        // Assumes IsHull is already true. It does not check the prefix and throws on a string
        // shorter than four characters.
        return hullName.Substring(Prefix.Length);
    }
}
