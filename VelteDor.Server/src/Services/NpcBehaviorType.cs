/*
 * The three NPC dispositions: aggressive, defensive or passive.
 */
namespace VelteDor.Server.Services
{
    public enum NpcBehaviorType
    {
        Aggressive,
        Defensive,
        Passive
    }
}
