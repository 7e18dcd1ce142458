/*
 * Keeps a list of item instances capped at MaxSlots (20 by default); adding fails once the list is
 * full, and items are removed by instance id.
 */
using System.Collections.Generic;
using VelteDor.Shared.Items;

namespace VelteDor.Server.Gameplay
{
    public class Inventory
    {
        public List<ItemInstance> Items { get; private set; } = new List<ItemInstance>();
        public int MaxSlots { get; set; } = 20;

        public bool AddItem(ItemInstance item)
        {
            if (Items.Count >= MaxSlots) return false;
            Items.Add(item);
            return true;
        }

        public bool RemoveItem(string instanceId)
        {
            // Find returns only the first match, so if ids are duplicated each call removes one
            // entry.
            var item = Items.Find(i => i.InstanceId == instanceId);
            if (item != null)
            {
                Items.Remove(item);
                return true;
            }
            return false;
        }
    }
}
