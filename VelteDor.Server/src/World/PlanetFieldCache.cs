using System.Collections.Generic;
using VelteDor.Shared.World;

namespace VelteDor.Server.World;

/// <summary>
/// The gravity bodies of a star system, built once and shared by every caller.
/// Keyed by universe seed + system address, which is all the generation
/// depends on.
/// </summary>
public static class PlanetFieldCache
{
    private static readonly object Gate = new object();

    private static readonly Dictionary<string, List<GravityBody>> Cache =
        new Dictionary<string, List<GravityBody>>(System.StringComparer.Ordinal);

    public static IReadOnlyList<GravityBody> BodiesFor(ulong universeSeed, in SystemAddress system)
    {
        string key = universeSeed + "/" + system.ToKey();
        StarSystemRecord rec;

        // The lock covers only the lookup and the store; generation runs outside it so callers for
        // other systems are not blocked.
        lock (Gate)
        {
            if (Cache.TryGetValue(key, out var hit)) return hit;
        }

        // Two callers missing at once may both build the same system; the later store overwrites
        // the earlier, which is harmless only because generation depends on the key alone.
        UniverseGenerator.TryGetSystem(universeSeed, in system, out rec);
        var bodies = new List<PlanetRecord>();
        UniverseGenerator.ListBodies(universeSeed, in system, bodies);
        var built = GravityField.BuildBodies(rec, bodies);

        // Callers receive the cached list itself, so it must not be modified after return.
        lock (Gate) Cache[key] = built;
        return built;
    }

    public static void Clear()
    {
        lock (Gate) Cache.Clear();
    }
}
