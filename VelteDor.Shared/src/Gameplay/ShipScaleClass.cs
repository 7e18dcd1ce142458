/*
 * Ship scale classes; ShipScaleUtility gives each a text code and a visual multiplier.
 */
namespace VelteDor.Shared.Gameplay;

public enum ShipScaleClass
{
    S,
    M,
    L,
    XL,
    XXL
}
