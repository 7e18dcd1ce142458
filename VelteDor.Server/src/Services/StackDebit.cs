using VelteDor.Data;
using VelteDor.Data.Entities;

namespace VelteDor.Server.Services;

/// <summary>
/// Takes units of one definition out of stacks already loaded in <c>db</c>, storage by storage in
/// the order given, freeing their volume; the store's payments and the repair bill share it.
/// </summary>
internal static class StackDebit
{
    /// <param name="logAction">Builds the action logged for each stack touched from its storage, units and volume taken.</param>
    public static void Take(GameAuthDbContext db, IEnumerable<StorageContainer> from, IReadOnlyList<InventoryStack> stacks,
        long units, double volumePerUnit, Func<StorageContainer, int, int, InventoryAction> logAction)
    {
        long remaining = units;
        foreach (var storage in from)
        {
            foreach (var stack in stacks.Where(s => s.StorageId == storage.StorageId))
            {
                if (remaining <= 0)
                    return;
                int take = (int)Math.Min(remaining, stack.Units);
                stack.Units -= take;
                if (stack.Units <= 0)
                    db.InventoryStacks.Remove(stack);
                remaining -= take;

                int volume = (int)Math.Ceiling(take * volumePerUnit);
                storage.UsedVolume = Math.Max(0, storage.UsedVolume - volume);
                storage.Version += 1;
                db.InventoryActions.Add(logAction(storage, take, volume));
            }
        }
    }
}
