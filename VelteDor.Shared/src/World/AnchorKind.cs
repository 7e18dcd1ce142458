/*
 * Twelve anchor kinds with implicit numbers 0 to 11, so inserting one shifts every later value.
 */
namespace VelteDor.Shared.World
{
    public enum AnchorKind
    {
        SupermassiveBlackHole, IntermediateMassBlackHole, HypergiantStar, StellarMassBlackHole,
        SupergiantStar, IntermediateMainSequenceStar, NeutronStar, RegularSun, RedDwarf,
        Pulsar, Magnetar, RoguePlanet,
    }
}
