using System;

namespace VelteDor.Shared.World;

/// <summary>
/// Generator constants and generator-algorithm salts (world-wire-protocol.md §7, the world-build
/// design). Every numeric value is pinned in the governing design; do not embed unspecified values.
/// Deep-space rock placement is a PURE function of <see cref="World.AuthoritativeWorld.seed"/>, so
/// both peers and a restart reproduce the identical world — nothing is persisted.
/// </summary>
public static class WorldConstants
{
    /// <summary>Fixed 4096 m Z-order cell edge (decided). The interest/hysteresis unit.</summary>
    public const int WORLD_CELL_SIZE_M = 4096;
    /// <summary>Migrated 4096 m cubic world cell. Keep the legacy chunk names as cell aliases for existing code/tests.</summary>
    public const int CHUNK_SIZE_M = 4096;
    /// <summary>In-system interest range, cells (codebase audit §7; server/ ⩾3, client/ ⩾4).</summary>
    public const int VIEW_DISTANCE_CHUNKS = 3;
    /// <summary>Live-entity (P2) fidelity ring.</summary>
    public const int ENTITY_INTEREST_CHUNKS = 1;
    /// <summary>
    /// This gap is counted in cells. A cell that has left view range by fewer cells than this stays
    /// loaded, so a peer moving along a boundary does not unload and reload it.
    /// </summary>
    public const int CHUNK_UNLOAD_HYSTERESIS = 1;

    /// <summary>Placement sub-cell: candidates are bucketed by
    /// <c>floor(position / ROCK_SUBCELL_SIZE_M)</c>. Placement-only — the client's 10 m
    /// authoring grid (<c>Region.CELL_M</c>) is unrelated and untouched.</summary>
    public const int ROCK_SUBCELL_SIZE_M = 512;
    /// <summary>Floating-origin rebase cadence threshold (decided).</summary>
    public const float FLOATING_ORIGIN_THRESHOLD_M = 5000f;
    /// <summary>Superseded as the default: there are no regions to enter. The wire op stays available.</summary>
    public const bool FLOATING_ORIGIN_AUTO_REBASE = true;
    /// <summary>Decided: dynamic rocks (ADD/UPDATE/REMOVE) and live entities are constrained to the
    /// 5 km sphere around each peer — velocity-generalizable by construction.</summary>
    public const float INTEREST_RADIUS_M = 5000f;
    /// <summary>Decided: the placeholder generator runs out to the full 50 km boundary sphere.
    /// Purely generator cost — the set is static, so this radius never trips a wire op.</summary>
    public const float GENERATION_RADIUS_M = 50000f;
    /// <summary>Decided: physics collidables cap at 3 km per peer.</summary>
    public const float COLLISION_RADIUS_M = 3000f;
    /// <summary>Retained only for legacy tests and shard compatibility. Fields are local regardless of hysteresis.</summary>
    public const float CELL_SUBSCRIBE_HYSTERESIS_M = 1000f;

    /// <summary>Decided (this revision): nothing inside 100 m of a station; the 100–200 m shell is
    /// the dock-to-station goal zone (the registry station is excluded the same way).</summary>
    public const float STATION_RESERVE_RADIUS_M = 100f;
    /// <summary>
    /// The shell starts 1 m past the 100 m reserve radius, so a spawn is never placed inside the
    /// reserve.
    /// </summary>
    public const float SPAWN_SHELL_MIN_M = 101f;
    public const float SPAWN_SHELL_MAX_M = 200f;
    /// <summary>Clearance annulus: 25 m min surface-gap test and the widen step.</summary>
    public const float SPAWN_CLEARANCE_RADIUS_M = 25f;
    public const float SPAWN_WIDEN_STEP_M = 50f;

    /// <summary>Decided: the first layer of spawn shells. The radial gap is the scalar goal→asteroid
    /// axis — the YawDegrees-axis type-safety constraint applies to the angle fields; this radius
    /// is scalar content data, not a second convention.</summary>
    public const float ASTEROID_FIELD_APPROACH_DISTANCE_M = 500f;

    /// <summary>Decided: the IDS headroom — a build must not steady-state approach the cap.</summary>
    public const int MAX_ROCKS_PER_SYSTEM = 200000;

    // ----- rock size tiers (decided: five weighted tiers, deterministic tier-of-5) -----
    public const int ROCK_MESH_COUNT = 10;
    /// <summary>The decided multiplier ladder, ×10.</summary>
    public const int ROCK_SIZE_TIER_COUNT = 5;
    /// <summary>
    /// Each multiplier is RockSizeEighths(tier) / 8: 5/8=0.625, 10/8=1.25, 15/8=1.875, 25/8=3.125
    /// and 40/8=5. Change both together.
    /// </summary>
    public const float ROCK_SIZE_MULTIPLIER_0 = 0.625f;
    public const float ROCK_SIZE_MULTIPLIER_1 = 1.25f;
    public const float ROCK_SIZE_MULTIPLIER_2 = 1.875f;
    public const float ROCK_SIZE_MULTIPLIER_3 = 3.125f;
    public const float ROCK_SIZE_MULTIPLIER_4 = 5f;
    /// <summary>Decided draw weights (sum 100) — small rocks dominate every field.</summary>
    public const int ROCK_SIZE_WEIGHT_0 = 50;
    /// <summary>
    /// The tier weights are 50+30+14+4+2, which equals ROCK_SIZE_WEIGHT_TOTAL (100). Keep that sum
    /// in step with any change to a weight.
    /// </summary>
    public const int ROCK_SIZE_WEIGHT_1 = 30;
    public const int ROCK_SIZE_WEIGHT_2 = 14;
    public const int ROCK_SIZE_WEIGHT_3 = 4;
    public const int ROCK_SIZE_WEIGHT_4 = 2;
    public const int ROCK_SIZE_WEIGHT_TOTAL = 100;
    /// <summary>Hard physics clamps on the applied size.</summary>
    public const int ROCK_SIZE_MIN = 5;
    public const int ROCK_SIZE_MAX = 50;
    /// <summary>Bump on any change to the placement algorithm, a size captured after the
    /// generator-v6 captures, the world extent/size distributions, galaxy-address id composition,
    /// the salts, the cell size, the cap, or the four-by-nine capture contract.</summary>
    public const int GENERATOR_VERSION = 9;
    /// <summary>Decided constant: zero radians/second.</summary>
    public const float FORMATION_ANGULAR_SPEED = 0f;

    // ----- generator-algorithm salts (content data, versioned by GENERATOR_VERSION) -----
    public const long SALT_GALAXY = 4187325636411345505L;
    /// <summary>
    /// The salts are kept pairwise distinct so each generator stream is independent. Changing any
    /// salt reshapes the world and calls for a GENERATOR_VERSION bump.
    /// </summary>
    public const long SALT_SYSTEM = 6570030079265102707L;
    public const long SALT_FORMATION = 7799806420442639493L;
    public const long SALT_ROCK = 9029589358589279639L;
    public const long SALT_FORMATION_COUNT = 2187232914728390313L;
    public const long SALT_STATION = 3417015784256217018L;
    public const long SALT_STATION_SYSTEM = 5372177471424672220L;
    public const long SALT_STATION_PLANET = 6601959310159299309L;
    public const long SALT_STATION_OFFSET = 7831724656203781118L;
    /// <summary>Decided: the per-world authored stations sit 500-2,000 m off the home body — orbit-scale (building-
    /// block locus).</summary>
    public const int STATION_STANDOFF_MIN_M = 500;
    public const int STATION_STANDOFF_MAX_M = 2000;

    // ----- base-site generation (factory-and-throughput-design.md §3; substrate governance §8.4) -----
    /// <summary>Generator salt for buildable base sites — unique, so the base-site stream is
    /// independent of every field/entity/station/cell stream. Do not reuse another salt here;
    /// that would silently couple this stream to, e.g., the formation-count draw.</summary>
    public const long SALT_BASE_SITE = 4214453158275948747L;
    /// <summary>Decided: a base site's volumetric region scale range.</summary>
    public const int BASE_SITE_SCALE_MIN = 200;
    public const int BASE_SITE_SCALE_MAX = 400;
    /// <summary>Every generated system holds 1-3 home base sites, drawn from this inclusive range
    /// (<c>HOME_BASE_SITES_MIN == HOME_BASE_SITES_MAX</c> pins one).</summary>
    public const int HOME_BASE_SITES_MIN = 1;
    public const int HOME_BASE_SITES_MAX = 3;
    /// <summary>Decided: a home body's base sites fan out 12,000-60,000 m around the body.</summary>
    public const int BASE_SITE_MIN_DISTANCE_M = 12000;
    public const int BASE_SITE_MAX_DISTANCE_M = 60000;
    /// <summary>Decided standing safety gap (substrate governance §8.4).</summary>
    public const int BASE_SITE_SAFETY_GAP_M = 500;
    /// <summary>
    /// Presumably this offsets the index space of formation-base sites from ordinary formation
    /// indices. Only the value is pinned here.
    /// </summary>
    public const int FORMATION_BASE_INDEX_OFFSET = 1000;
    public const int FORMATION_BASE_CLEARANCE_M = 300;
    public const int FORMATION_BASE_MAX_OUTER_PERMILLE = 700;

    // ----- deep-space galaxy layer (codebase-audit §13.15; substrate governance §8.3) -----
    /// <summary>The galaxy lattice cell edge in meters and its populated-cell occupancy (per-mille).</summary>
    public const long GALAXY_CELL_SIZE_M = 100_000_000_000_000L;
    /// <summary>
    /// Each galaxy lattice cell is 1e14 m on an edge. 12 per mille means about 12 in every 1,000
    /// cells are populated.
    /// </summary>
    public const int GALAXY_OCCUPANCY_PERMILLE = 12;
    public const int GALAXY_RADIUS_MIN_LY = 2000;
    public const int GALAXY_RADIUS_MAX_LY = 60000;
    /// <summary>Decided range of systems per galaxy.</summary>
    public const int GALAXY_SYSTEMS_MIN = 20;
    public const int GALAXY_SYSTEMS_MAX = 100;
    /// <summary>One light year in meters (<c>299_792_458 * 365.25 * 86400</c>).</summary>
    public const long METRES_PER_LIGHT_YEAR = 9_460_730_472_580_800L;
    /// <summary>One astronomical unit in meters.</summary>
    public const long METRES_PER_AU = 149_597_870_700L;
    /// <summary>The first body orbits a home star at 0.3 AU (decided).</summary>
    public const int SYSTEM_FIRST_BODY_AU_HUNDREDTHS = 30;
    public const int SYSTEM_FROST_LINE_AU_HUNDREDTHS = 300;
    /// <summary>Decided: large systems grow asteroid ring rows up to this total (padding rings
    /// carry no station — audit §3.1/§13.14).</summary>
    public const int MIN_ASTEROID_RING_SLOTS = 6;
    /// <summary>Audit §13.15 renumbered these: the top-up width CAPS top-up only, and the
    /// shared-orbit rule is its own constant (not "the banned constant at a new value").</summary>
    public const int ASTEROID_TOPUP_MAX_PLANETS = 2;
    public const int ASTEROID_SHARED_ORBIT_MIN_PLANETS = 5;
    public const int ASTEROID_SHARED_ORBIT_CHANCE_PERCENT = 30;
    public const int MAX_ASTEROID_FIELDS_PER_SYSTEM = 6;
    /// <summary>Decided: 50 light years in meters.</summary>
    public const long SYSTEM_MIN_SEPARATION_M = 473_036_523_629_040_000L;
    public const int SYSTEM_PLACEMENT_ATTEMPTS = 24;
    public const int GALAXY_CORE_EXCLUSION_PERMILLE = 30;

    // ----- decided anchor palette (pinned; new rows APPEND only, spec-decided-nav Appendix B) -----
    public const int ANCHOR_WEIGHT_RED_DWARF = 520;
    public const int ANCHOR_WEIGHT_REGULAR_SUN = 230;
    public const int ANCHOR_WEIGHT_INTERMEDIATE_MAIN_SEQUENCE = 100;
    public const int ANCHOR_WEIGHT_SUPERGIANT = 40;
    public const int ANCHOR_WEIGHT_NEUTRON_STAR = 40;
    public const int ANCHOR_WEIGHT_STELLAR_MASS_BLACK_HOLE = 40;
    public const int ANCHOR_WEIGHT_INTERMEDIATE_MASS_BLACK_HOLE = 15;
    public const int ANCHOR_WEIGHT_HYPERGIANT = 15;
    public const int ANCHOR_WEIGHT_TOTAL = 1000;
    /// <summary>
    /// These salts are generator inputs like the ones above. They must stay distinct from every
    /// other salt.
    /// </summary>
    public const long SALT_GUARANTEED_ANCHORS = 4499564165494181670L;
    public const long SALT_ANCHOR_VARIANT = 3284468769736588890L;
    public const int ANCHOR_VARIANT_PULSAR_PERCENT = 30;
    public const int ANCHOR_VARIANT_MAGNETAR_PERCENT = 10;
    public const int ANCHOR_VARIANT_ROGUE_PERCENT = 6;

    // ----- rogue-planet anchors (codebase-audit §13.6; decided) -----
    public const long ROGUE_MOON_RING_UNIT_M = 20_000_000L;
    public const int ROGUE_MOON_FIRST_RADII = 6;
    public const long ROGUE_MOON_FROST_LINE_M = 1_500_000_000L;
    public const int ROGUE_MOON_RING_GROWTH_DIVISOR = 4;
    public const int ROGUE_MOON_MIN_MASS_HUNDREDTHS = 5;
    public const int ROGUE_MOON_MAX_MASS_HUNDREDTHS = 30;
    public const int ROGUE_PLANET_MASS_HUNDREDTHS_EARTH = 32000;

    // ----- companion-star presence (decided anchor palette) -----
    public const long SALT_COMPANIONS = 5516112941350342710L;
    /// <summary>Decided companion-presence and companion-class percentages.</summary>
    public const int COMPANION_NONE_PERCENT = 45;
    /// <summary>
    /// These are percentages out of 100. They are pinned content, so changing them changes
    /// generated companions.
    /// </summary>
    public const int COMPANION_BINARY_PERCENT = 35;
    public const int COMPANION_RED_DWARF_PERCENT = 60;
    public const int COMPANION_SUN_LIKE_PERCENT = 25;
    /// <summary>Companion B range, per-mille.</summary>
    public const int COMPANION_B_MIN_PERMILLE = 1500;
    public const int COMPANION_B_MAX_PERMILLE = 3000;
    /// <summary>Companion C range, per-mille.</summary>
    public const int COMPANION_C_MIN_PERMILLE = 2000;
    public const int COMPANION_C_MAX_PERMILLE = 4000;

    // ----- nebula definition generator (codebase-audit §13.7; spec-decided-nav §4) -----
    public const long SALT_NEBULA = 8873728338368548755L;
    public const int NEBULA_SYSTEM_CHANCE_PERCENT = 25;
    /// <summary>The client r0 ladder range 3.0-12.0 ly, in whole tenths of a light year.</summary>
    public const int NEBULA_RADIUS_MIN_LY_TENTHS = 30;
    public const int NEBULA_RADIUS_MAX_LY_TENTHS = 120;

    // ----- formations (world-build design; deltas decided post-authoring) -----
    /// <summary>Formation-separation sub-cell edge: formations (and formation-base sites) key
    /// buckets by <c>floor(origin / cell)</c>. Placement-only constant, and independent of the
    /// placement sub-cell <c>World.AuthoritativeWorld.PLACEMENT_CELL_SIZE_M</c> (same value today).</summary>
    public const int FORMATION_CELL_SIZE_M = 512;
    /// <summary>The wire-fixed home galaxy (<c>ServerMessages.cs</c>): only this galaxy carries a
    /// home shell and the preplaced home system at slot 0.</summary>
    public const long HOME_GALAXY_X = 0;
    public const long HOME_GALAXY_Y = 0;
    public const long HOME_GALAXY_Z = 0;
    public const int HOME_SYSTEM_INDEX = 0;
    /// <summary>Decided asteroid geometry — spec-decided-nav Appendix A (the code's values govern
    /// any conflicting prose): home field <b>250–4,000 m</b> at 25.0% density; home extra
    /// formations 2–4 at 6,000–30,000 m; discoveries from the canonical tier/density tables below.</summary>
    public const int HOME_FIELD_OUTER_RADIUS_M = 4000;
    public const int HOME_FIELD_INNER_RADIUS_M = 250;
    public const int HOME_FIELD_DENSITY_PERMILLE = 250;
    public const int HOME_EXTRA_FORMATIONS_MIN = 2;
    public const int HOME_EXTRA_FORMATIONS_MAX = 4;
    public const int HOME_EXTRA_EDGE_MIN_M = 6000;
    /// <summary>
    /// The extra home formations sit well outside the 4,000 m home field: 6,000 m is the closest
    /// edge.
    /// </summary>
    public const int HOME_EXTRA_EDGE_MAX_M = 30000;
    /// <summary>Decided: mega outer/stride 1,000 m. Refused placements leave the address unexposed.</summary>
    public const int FORMATION_SEPARATION_M = 1000;
    public const int FORMATION_PLACEMENT_ATTEMPTS = 16;
    public const int FORMATION_CHANCE_PER_PLANET_PERCENT = 60;
    public const int FORMATION_PLANET_STANDOFF_MIN_M = 8000;
    public const int FORMATION_PLANET_STANDOFF_MAX_M = 30000;

    // ----- hidden formations -----
    public const int HIDDEN_FORMATION_MIN_ROCKS = 35;
    public const int HIDDEN_FORMATION_MAX_ROCKS = 75;
    public const int HIDDEN_FORMATION_OUTER_RADIUS_M = 1200;
    public const int HIDDEN_FORMATION_DENSITY_PERMILLE = 1080;
    public const int HIDDEN_FORMATION_TIER_MIN = 0;
    public const int HIDDEN_FORMATION_TIER_MAX = 4;
    public const int HIDDEN_FORMATION_MIN_DISTANCE_FROM_PLANET_M = 35000;
    public const int HIDDEN_FORMATION_MAX_DISTANCE_FROM_PLANET_M = 55000;

    // ----- station fields -----
    public const int STATION_FIELD_MIN_ROCKS = 10;
    public const int STATION_FIELD_MAX_ROCKS = 50;
    public const int STATION_FIELD_MIN_SEPARATION_M = 300;
    public const int STATION_FIELD_MAX_SEPARATION_M = 600;
    public const int STATION_FIELD_INNER_CLEAR_M = 400;

    /// <summary>Canonical discovery geometry — fields outer 2,000–5,000 m tier 0–4 density
    /// 150–350‰ / clusters 500–1,500 m tier 1–4 density 1,000–2,000‰ / belts
    /// 8,000–25,000 m total, 700–900‰ inner-radius ratio, thickness 1,000–3,000 m, tier 0–3,
    /// density 200–500‰ / rings 3,000–10,000 m total, 850–950‰ inner-radius ratio, thickness
    /// 100–300 m, tier 0–2, density 500–1,500‰ / debris 1,000–3,000 m tier 0–1 density 50–150‰.</summary>
    public const int FIELD_OUTER_MIN_M = 2000;
    public const int FIELD_OUTER_MAX_M = 5000;
    public const int FIELD_TIER_MIN = 0;
    public const int FIELD_TIER_MAX = 4;
    public const int FIELD_DENSITY_MIN_PERMILLE = 150;
    public const int FIELD_DENSITY_MAX_PERMILLE = 350;
    public const int CLUSTER_OUTER_MIN_M = 500;
    public const int CLUSTER_OUTER_MAX_M = 1500;
    public const int CLUSTER_TIER_MIN = 1;
    public const int CLUSTER_TIER_MAX = 4;
    public const int CLUSTER_DENSITY_MIN_PERMILLE = 1000;
    public const int CLUSTER_DENSITY_MAX_PERMILLE = 2000;
    public const int BELT_OUTER_MIN_M = 8000;
    public const int BELT_OUTER_MAX_M = 25000;
    public const int BELT_THICKNESS_MIN_M = 1000;
    public const int BELT_THICKNESS_MAX_M = 3000;
    public const int BELT_INNER_RATIO_MIN_PERMILLE = 700;
    public const int BELT_INNER_RATIO_MAX_PERMILLE = 900;
    public const int BELT_TIER_MIN = 0;
    public const int BELT_TIER_MAX = 3;
    public const int BELT_DENSITY_MIN_PERMILLE = 200;
    public const int BELT_DENSITY_MAX_PERMILLE = 500;
    public const int RING_OUTER_MIN_M = 3000;
    public const int RING_OUTER_MAX_M = 10000;
    public const int RING_THICKNESS_MIN_M = 100;
    public const int RING_THICKNESS_MAX_M = 300;
    public const int RING_INNER_RATIO_MIN_PERMILLE = 850;
    public const int RING_INNER_RATIO_MAX_PERMILLE = 950;
    public const int RING_TIER_MIN = 0;
    public const int RING_TIER_MAX = 2;
    public const int RING_DENSITY_MIN_PERMILLE = 500;
    public const int RING_DENSITY_MAX_PERMILLE = 1500;
    public const int DEBRIS_OUTER_MIN_M = 1000;
    public const int DEBRIS_OUTER_MAX_M = 3000;
    public const int DEBRIS_TIER_MIN = 0;
    public const int DEBRIS_TIER_MAX = 1;
    public const int DEBRIS_DENSITY_MIN_PERMILLE = 50;
    public const int DEBRIS_DENSITY_MAX_PERMILLE = 150;

    // ----- rocks -----
    public const float ROCK_VISUAL_SCALE = 10f;
    /// <summary>
    /// This is the integer twin of ROCK_VISUAL_SCALE. It keeps integer radius math free of float
    /// rounding, so the two must stay equal.
    /// </summary>
    public const int ROCK_VISUAL_SCALE_INT = 10;
    public const int ROCK_SAFETY_GAP_M = 50;
    /// <summary>The generator band ordinal, stamped (never chunk-range-inferred).</summary>
    public const int ROCK_BAND_STATIC = 0;
    /// <summary>Unscaled ten-mesh bounding radii (client ResourceModelRegistry.json; the server
    /// has no Godot asset pipeline). mesh 1 is a GEOMETRY-BASIS FALLBACK: the client has no
    /// such file — a wire UPDATE handler retargets it through ordinary validation to a catalog
    /// asset whose size class is NONE. Do not delete the entry blind.</summary>
    public const int ROCK_MESH_RADIUS_MM_0 = 1836;
    /// <summary>
    /// This mesh has no client file. Keep this index in the table, because RockMeshRadiusMm throws
    /// for any index it does not know.
    /// </summary>
    public const int ROCK_MESH_RADIUS_MM_1 = 2103;
    public const int ROCK_MESH_RADIUS_MM_2 = 2947;
    public const int ROCK_MESH_RADIUS_MM_3 = 4621;
    public const int ROCK_MESH_RADIUS_MM_4 = 4395;
    public const int ROCK_MESH_RADIUS_MM_5 = 4700;
    public const int ROCK_MESH_RADIUS_MM_6 = 3158;
    public const int ROCK_MESH_RADIUS_MM_7 = 1738;
    public const int ROCK_MESH_RADIUS_MM_8 = 2474;
    public const int ROCK_MESH_RADIUS_MM_9 = 4432;

    // ----- phase-1 network message id range -----
    public const int PHASE1_NET_MSG_ID_FIRST = 440;
    public const int PHASE1_NET_MSG_ID_LAST = 459;

    /// <summary>
    /// Casting to long before the multiply keeps radius × size from overflowing int.
    /// </summary>
    public static long RockRadiusMmForSize(int mesh, int size)
        => (long)RockMeshRadiusMm(mesh) * size;

    /// <summary>The decided multiplier ladder, ×10 (server-side twin of the client
    /// RockPhysics.SIZE_MULTIPLIERS). Tier is the canonical 0–4 axis.</summary>
    public static float RockSizeMultiplier(int tier) => tier switch
    {
        0 => ROCK_SIZE_MULTIPLIER_0,
        1 => ROCK_SIZE_MULTIPLIER_1,
        2 => ROCK_SIZE_MULTIPLIER_2,
        3 => ROCK_SIZE_MULTIPLIER_3,
        4 => ROCK_SIZE_MULTIPLIER_4,
        _ => throw new ArgumentOutOfRangeException(nameof(tier)),
    };

    /// <summary>Decided draw weight per tier (sum 100).</summary>
    public static int RockSizeWeight(int tier) => tier switch
    {
        0 => ROCK_SIZE_WEIGHT_0,
        1 => ROCK_SIZE_WEIGHT_1,
        2 => ROCK_SIZE_WEIGHT_2,
        3 => ROCK_SIZE_WEIGHT_3,
        4 => ROCK_SIZE_WEIGHT_4,
        _ => throw new ArgumentOutOfRangeException(nameof(tier)),
    };

    /// <summary>Unscaled-mesh bounding radius in millimeters, exact from the client asset JSON
    /// (hardcoded, NOT read from the file at run, so the built wire is self-contained). Mesh 1
    /// is the geometry-basis fallback noted above.</summary>
    public static int RockMeshRadiusMm(int mesh) => mesh switch
    {
        0 => ROCK_MESH_RADIUS_MM_0,
        1 => ROCK_MESH_RADIUS_MM_1,
        2 => ROCK_MESH_RADIUS_MM_2,
        3 => ROCK_MESH_RADIUS_MM_3,
        4 => ROCK_MESH_RADIUS_MM_4,
        5 => ROCK_MESH_RADIUS_MM_5,
        6 => ROCK_MESH_RADIUS_MM_6,
        7 => ROCK_MESH_RADIUS_MM_7,
        8 => ROCK_MESH_RADIUS_MM_8,
        9 => ROCK_MESH_RADIUS_MM_9,
        _ => throw new ArgumentOutOfRangeException(nameof(mesh)),
    };

    /// <summary>Decided tier the size draw reports (×10): factor ×5 under eighths.</summary>
    public static int RockSizeEighths(int tier) => tier switch
    {
        0 => 5,
        1 => 10,
        2 => 15,
        3 => 25,
        4 => 40,
        _ => throw new ArgumentOutOfRangeException(nameof(tier)),
    };

    /// <summary>The exact applied radius: radius_mm × 10 × eighths / 8, rounded up (ceiling)
    /// under a PINNED rule so the server HALF_DIM_MM stamp and the client Jolt margin reproduce
    /// the same integer.</summary>
    public static long RockRadiusMm(int mesh, int tier)
        => (RockMeshRadiusMm(mesh) * 10L * RockSizeEighths(tier) + 7L) / 8L;

    /// <summary>One or four galaxies (the <c>secondaryGalaxy</c> launch option).</summary>
    public static readonly int GALAXY_COUNT = 1;
}
