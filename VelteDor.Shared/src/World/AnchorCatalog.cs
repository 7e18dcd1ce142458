namespace VelteDor.Shared.World;

/// <summary>
/// The structural anchor of a star system or a galaxy core: a star, a stellar
/// remnant, a black hole, or a rogue planet.
/// </summary>
public enum AnchorKind
{
    /// <summary>A legacy kind with no prefab.</summary>
    BrownDwarf,
    HypergiantStar,
    StellarMassBlackHole,
    IntermediateMassBlackHole,
    SupergiantStar,
    IntermediateMainSequenceStar,
    NeutronStar,
    RegularSun,
    RedDwarf,
    Pulsar,
    Magnetar,
    /// <summary>
    /// A planet as a system's anchor, chosen by a red dwarf that rolled the
    /// rogue-planet variant.
    /// </summary>
    RoguePlanet,
    SupermassiveBlackHole,
}

/// <summary>
/// Mass ranges are in thousandths of a Solar mass, so the supermassive range of 1e12 to 1e13
/// thousandths (1e9 to 1e10 Solar masses) needs a long; the rogue planet's 1 to 12 is the only
/// range below a red dwarf's 80.
/// </summary>
public static class AnchorCatalog
{
    /// <summary>
    /// The inclusive mass range of an anchor kind, in thousandths of a Solar mass.
    /// </summary>
    public static void MassRangeThousandths(AnchorKind kind, out long minInclusive, out long maxInclusive)
    {
        switch (kind)
        {
            case AnchorKind.SupermassiveBlackHole:
                minInclusive = 1_000_000_000_000L; maxInclusive = 10_000_000_000_000L; return;
            case AnchorKind.IntermediateMassBlackHole:
                minInclusive = 100_000L;       maxInclusive = 100_000_000L; return;
            case AnchorKind.HypergiantStar:
                minInclusive = 100_000L;       maxInclusive = 300_000L; return;
            case AnchorKind.StellarMassBlackHole:
                minInclusive = 5_000L;         maxInclusive = 100_000L; return;
            case AnchorKind.SupergiantStar:
                minInclusive = 10_000L;        maxInclusive = 80_000L; return;
            case AnchorKind.IntermediateMainSequenceStar:
                minInclusive = 1_500L;         maxInclusive = 5_000L; return;
            case AnchorKind.NeutronStar:
                minInclusive = 1_400L;         maxInclusive = 2_100L; return;
            case AnchorKind.RegularSun:
                minInclusive = 800L;           maxInclusive = 1_200L; return;
            case AnchorKind.RedDwarf:
                minInclusive = 80L;            maxInclusive = 600L; return;
            case AnchorKind.Pulsar:
                minInclusive = 1_400L;         maxInclusive = 2_100L; return;
            case AnchorKind.Magnetar:
                minInclusive = 1_400L;         maxInclusive = 2_100L; return;
            case AnchorKind.RoguePlanet:
                // A giant planet: 1 to 12 thousandths of a Solar mass.
                minInclusive = 1L;             maxInclusive = 12L; return;
            default:
                throw new ArgumentOutOfRangeException(nameof(kind));
        }
    }

    // The rollable star-system kinds in rolling order; their weights (out of
    // 1000) come from SystemRollWeight. A galaxy core is not rolled here.
    private static readonly AnchorKind[] RollableKinds =
    {
        AnchorKind.RedDwarf,
        AnchorKind.RegularSun,
        AnchorKind.IntermediateMainSequenceStar,
        AnchorKind.SupergiantStar,
        AnchorKind.NeutronStar,
        AnchorKind.StellarMassBlackHole,
        AnchorKind.HypergiantStar,
        AnchorKind.IntermediateMassBlackHole,
    };

    /// <summary>
    /// The weights must sum to exactly 1000 to match the roll's bound in RollSystemAnchor: 520 +
    /// 230 + 100 + 40 + 40 + 40 + 15 + 15 = 1000. Changing one weight means changing another to
    /// keep that sum.
    /// </summary>
    private static int SystemRollWeight(AnchorKind kind)
    {
        switch (kind)
        {
            case AnchorKind.HypergiantStar: return 15;               // 1.5 percent
            case AnchorKind.StellarMassBlackHole: return 40;         // 4.0 percent
            case AnchorKind.IntermediateMassBlackHole: return 15;    // 1.5 percent
            case AnchorKind.SupergiantStar: return 40;               // 4.0 percent
            case AnchorKind.IntermediateMainSequenceStar: return 100; // 10.0 percent
            case AnchorKind.NeutronStar: return 40;                  // 4.0 percent
            case AnchorKind.RegularSun: return 230;                  // 23.0 percent
            case AnchorKind.RedDwarf: return 520;                    // 52.0 percent
            default: throw new ArgumentOutOfRangeException(nameof(kind), "Not a rollable star-system anchor kind.");
        }
    }

    /// <summary>
    /// The galaxy core's anchor. A core is ALWAYS the Supermassive Black Hole,
    /// so this does not roll. The parameter is kept for call-site compatibility.
    /// </summary>
    public static AnchorKind RollGalaxyCoreAnchor(ref DeterministicRng rng)
        => AnchorKind.SupermassiveBlackHole;

    /// <summary>The weighted roll for a star system's primary.</summary>
    public static AnchorKind RollSystemAnchor(ref DeterministicRng rng)
    {
        // The roll is in [0, 1000), so kinds are picked by running sums over RollableKinds in
        // order. For example, a roll of 700 passes RedDwarf's 520 and lands under 750, giving
        // RegularSun. Reordering the array keeps the odds but changes which kind a given seed
        // produces.
        var roll = rng.NextInt(0, 1000); // the weights sum to 1000
        var cumulative = 0;
        for (var i = 0; i < RollableKinds.Length; i++)
        {
            cumulative += SystemRollWeight(RollableKinds[i]);
            if (roll < cumulative)
                return RollableKinds[i];
        }
        // This is reached only if the weights sum to less than 1000; with the current table every
        // roll returns inside the loop.
        return RollableKinds[^1];
    }

    /// <summary>
    /// A uniform draw over the kind's inclusive range. Uses NextInt64 (64-bit
    /// bound); the Int32 NextInt cannot represent 1e12..1e13.
    /// </summary>
    public static long RollMassThousandths(ref DeterministicRng rng, AnchorKind kind)
    {
        MassRangeThousandths(kind, out var min, out var max);
        // The maximum is inclusive, so the exclusive upper bound is max + 1.
        return rng.NextInt64(min, max + 1);
    }

    /// <summary>
    /// Applies the variants: a Neutron Star has a 0.3 percent chance to roll
    /// as a Pulsar and a 0.1 percent chance to roll as a Magnetar.
    /// <paramref name="variantRoll"/> is in [0, 10_000).
    /// </summary>
    public static AnchorKind ApplyVariant(AnchorKind rolled, int variantRoll, bool isStationSystem)
    {
        switch (rolled)
        {
            case AnchorKind.NeutronStar:
                // The variant thresholds stack: rolls 0..29 give a Pulsar (30/10000 = 0.3
                // percent), and rolls 30..39 give a Magnetar (0.1 percent).
                if (variantRoll < 30) return AnchorKind.Pulsar;
                if (variantRoll < 40) return AnchorKind.Magnetar;
                return rolled;
            case AnchorKind.RedDwarf:
                // 0.06 percent rogue planet; never at a station's own system.
                if (!isStationSystem && variantRoll < 6) return AnchorKind.RoguePlanet;
                return rolled;
            default:
                return rolled;
        }
    }

    /// <summary>
    /// Companion stars. Brown dwarfs and the rogue planet roll no companions.
    /// </summary>
    public static bool CanHaveCompanions(AnchorKind kind)
        => kind is not (AnchorKind.RoguePlanet or AnchorKind.BrownDwarf);

    /// <summary>
    /// Rolls a companion kind (60 percent red dwarf, 25 percent regular sun,
    /// 15 percent intermediate main-sequence star). A companion must not be
    /// heavier than its primary, so the kind steps down until its minimum
    /// mass fits under the primary's mass.
    /// </summary>
    public static AnchorKind RollCompanionKind(ref DeterministicRng rng, long primaryMassThousandths)
    {
        // Rolls 0..59 give a red dwarf, 60..84 a regular sun, and 85..99 an intermediate
        // main-sequence star.
        var roll = rng.NextInt(0, 100);
        var kind = roll < 60 ? AnchorKind.RedDwarf
            : roll < 85 ? AnchorKind.RegularSun
            : AnchorKind.IntermediateMainSequenceStar;
        // The step-down ends at RedDwarf even if its 80 minimum exceeds the primary. A
        // 50-thousandths primary still gets a red dwarf companion, so the "not heavier" rule does
        // not hold at the bottom.
        while (kind != AnchorKind.RedDwarf)
        {
            MassRangeThousandths(kind, out var minMass, out _);
            if (minMass <= primaryMassThousandths) break;
            kind = kind == AnchorKind.IntermediateMainSequenceStar
                ? AnchorKind.RegularSun
                : AnchorKind.RedDwarf;
        }
        return kind;
    }
}
