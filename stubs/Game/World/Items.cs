// Stand-in for the game's item catalogue (Assembly-CSharp): ItemData, ItemCollection, ItemTypeExtensions.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// What the game knows about one item. The game fills these from its assets; a mod writes the
// get-only properties through their backing fields before calling Initialize.
public class ItemData
{
    public ItemData()
    {
    }

    internal ItemData(ItemType type, Sprite icon, int maxUses, bool isExplosive, ItemNonAimingUse nonAimUse,
        bool canUsageAffectBalls, bool hitTransfersToGolfCartPassengers)
    {
        Type = type;
        Icon = icon;
        MaxUses = maxUses;
        IsExplosive = isExplosive;
        NonAimUse = nonAimUse;
        CanUsageAffectBalls = canUsageAffectBalls;
        HitTransfersToGolfCartPassengers = hitTransfersToGolfCartPassengers;
    }

    public ItemType Type { get; }
    public Sprite Icon { get; }
    public int MaxUses { get; }
    public bool IsExplosive { get; }
    public ItemNonAimingUse NonAimUse { get; }
    public bool CanUsageAffectBalls { get; }
    public bool HitTransfersToGolfCartPassengers { get; }

    /// <summary>Set by Initialize; an item box only hands out initialised data.</summary>
    public bool IsInitialized { get; private set; }

    public void Initialize()
    {
        IsInitialized = true;
    }
}

public static class ItemCollection
{
    /// <summary>The display names the item-name lookup reads.</summary>
    public static readonly Dictionary<ItemType, string> ItemNames = new()
    {
        [ItemType.Coffee] = "Coffee",
        [ItemType.Airhorn] = "Airhorn",
        [ItemType.ElephantGun] = "Elephant Gun",
        [ItemType.Landmine] = "Landmine",
        [ItemType.GolfCart] = "Golf Cart",
        [ItemType.Electromagnet] = "Electromagnet",
        [ItemType.IceShardLocator] = "Ice Shard Locator",
        [ItemType.OrbitalLaser] = "Orbital Laser",
        [ItemType.Railgun] = "Railgun"
    };

    private static readonly Dictionary<ItemType, ItemData> Items = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool TryGetItemData(ItemType itemType, out ItemData itemData) =>
        Catalogue().TryGetValue(itemType, out itemData);

    /// <summary>The game's own icon for the item, null for anything else.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Sprite GetItemIcon(ItemType itemType) =>
        Catalogue().TryGetValue(itemType, out var data) ? data.Icon : null;

    public static string GetItemName(ItemType itemType) =>
        ItemNames.TryGetValue(itemType, out var name) ? name : itemType.ToString();

    // The game's own items, built on first use (again if an icon has been destroyed since).
    private static Dictionary<ItemType, ItemData> Catalogue()
    {
        foreach (var data in Items.Values)
        {
            if (data.Icon == null)
            {
                Items.Clear();
                break;
            }
        }
        if (Items.Count > 0)
        {
            return Items;
        }
        Add(ItemType.Coffee, 1, false, ItemNonAimingUse.AllowDifferent, false, false, new Color(0.45f, 0.3f, 0.15f));
        Add(ItemType.Airhorn, 3, false, ItemNonAimingUse.AllowDifferent, true, false, new Color(0.9f, 0.8f, 0.2f));
        Add(ItemType.ElephantGun, 2, false, ItemNonAimingUse.AllowDifferent, true, true, new Color(0.4f, 0.3f, 0.2f));
        Add(ItemType.Landmine, 1, true, ItemNonAimingUse.Throw, true, true, new Color(0.3f, 0.35f, 0.3f));
        Add(ItemType.GolfCart, 1, false, ItemNonAimingUse.AllowDifferent, true, false, new Color(0.9f, 0.9f, 0.9f));
        Add(ItemType.Electromagnet, 1, false, ItemNonAimingUse.AllowDifferent, true, false, new Color(0.2f, 0.4f, 0.9f));
        Add(ItemType.IceShardLocator, 3, false, ItemNonAimingUse.Throw, true, true, new Color(0.6f, 0.9f, 1f));
        Add(ItemType.OrbitalLaser, 1, true, ItemNonAimingUse.NeverAllow, true, true, new Color(1f, 0.2f, 0.2f));
        Add(ItemType.Railgun, 1, false, ItemNonAimingUse.NeverAllow, true, true, new Color(0.3f, 0.9f, 0.9f));
        return Items;
    }

    private static void Add(ItemType type, int maxUses, bool isExplosive, ItemNonAimingUse nonAimUse,
        bool canUsageAffectBalls, bool hitTransfersToGolfCartPassengers, Color colour)
    {
        var data = new ItemData(type, PlainIcon(type, colour), maxUses, isExplosive, nonAimUse, canUsageAffectBalls,
            hitTransfersToGolfCartPassengers);
        data.Initialize();
        Items[type] = data;
    }

    // A small square of the item's colour.
    private static Sprite PlainIcon(ItemType type, Color colour)
    {
        const int size = 8;
        var texture = new Texture2D(size, size, TextureFormat.ARGB32, false) { name = $"Icon_{type}" };
        var pixels = new Color[size * size];
        for (var i = 0; i < pixels.Length; i++)
        {
            pixels[i] = colour;
        }
        texture.SetPixels(pixels);
        texture.Apply(false);
        var sprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
        sprite.name = $"Icon_{type}";
        return sprite;
    }
}

public static class ItemTypeExtensions
{
    /// <summary>The kill-feed reason for an elimination by the item; false when it has none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool TryGetEliminationReason(this ItemType itemType, float distance, bool isReflected,
        out EliminationReason eliminationReason)
    {
        eliminationReason = itemType switch
        {
            ItemType.ElephantGun or ItemType.Railgun when isReflected => EliminationReason.Reflected,
            ItemType.ElephantGun => distance >= 50f ? EliminationReason.Sniper : EliminationReason.ElephantGun,
            ItemType.Railgun => EliminationReason.Railgun,
            ItemType.Landmine => EliminationReason.Explosion,
            ItemType.OrbitalLaser => EliminationReason.Scorch,
            _ => EliminationReason.None
        };
        return eliminationReason != EliminationReason.None;
    }
}
