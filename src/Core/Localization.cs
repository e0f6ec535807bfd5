namespace SBGArsenal.Core
{
    /// <summary>
    /// Gives the mod's items their display names in the game's item-name lookup.
    /// </summary>
    public static class Localization
    {
        public static void Register(ItemType itemType, string displayName) =>
            ItemCollection.ItemNames[itemType] = displayName;
    }
}
