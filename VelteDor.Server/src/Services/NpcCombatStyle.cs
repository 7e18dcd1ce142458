/*
 * NPC combat styles; FullLaser is the only value defined.
 */
namespace VelteDor.Server.Services
{
    public enum NpcCombatStyle
    {
        FullLaser,
    }
}
