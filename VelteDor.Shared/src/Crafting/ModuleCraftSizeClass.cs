/*
 * Size classes for crafted modules, declared in order S, M, L, XL.
 */
namespace VelteDor.Shared.Crafting;

public enum ModuleCraftSizeClass
{
    S,
    M,
    L,
    XL
}
