/*
 * Ten star classes with implicit values 0 to 9 by position.
 */
namespace VelteDor.Shared.World
{
    public enum StarClass { M, K, G, F, A, B, O, Giant, Remnant, Substellar }
}
