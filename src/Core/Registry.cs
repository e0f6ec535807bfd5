using System;
using System.Collections.Generic;

namespace SBGArsenal.Core
{
    /// <summary>
    /// The items that exist for this run. Whether an item is registered is decided when Plugin adds
    /// it, so an item switched off in the config is missing until the next start.
    /// </summary>
    public static class Registry
    {
        static readonly List<ArsenalItem> Items = new();

        /// <summary>The registered items, in the order they were added.</summary>
        public static ArsenalItem[] ActiveArray { get; private set; } = Array.Empty<ArsenalItem>();

        /// <summary>The highest ItemType number registered, 0 while there is none.</summary>
        public static int MaxItemId { get; private set; }

        public static void Add(ArsenalItem item)
        {
            if (!item.Enabled) return;

            Items.Add(item);
            ActiveArray = Items.ToArray();
            MaxItemId = Math.Max(MaxItemId, (int)item.ItemType);
        }

        /// <summary>The registered item of that type, or null.</summary>
        public static ArsenalItem Get(ItemType type)
        {
            foreach (var item in Items)
                if (item.ItemType == type) return item;
            return null;
        }

        /// <summary>The registered item whose equipment is of that type, or null.</summary>
        public static ArsenalItem Get(EquipmentType type)
        {
            foreach (var item in Items)
                if (item.EquipmentType == type) return item;
            return null;
        }
    }
}
