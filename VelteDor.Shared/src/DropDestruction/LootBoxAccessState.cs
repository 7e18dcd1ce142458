/*
 * Byte-sized loot box access state, Public 0 or Restricted 1.
 */
namespace VelteDor.Shared.DropDestruction
{
    public enum LootBoxAccessState : byte
    {
        Public = 0,
        Restricted = 1,
    }
}
