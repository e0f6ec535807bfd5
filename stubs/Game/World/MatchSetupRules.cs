// Stand-in for the game's match setup (Assembly-CSharp): MatchSetupRules, its item pools and sliders, and the networked singleton base.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Components;
using Object = UnityEngine.Object;

public class SingletonNetworkBehaviour<T> : NetworkBehaviour where T : SingletonNetworkBehaviour<T>
{
    /// <summary>The first live one, from its Awake until it is destroyed.</summary>
    public static T Instance { get; private set; }

    protected virtual void Awake()
    {
        if ((Object)Instance == null)
        {
            Instance = (T)this;
        }
    }

    protected virtual void OnDestroy()
    {
        if (ReferenceEquals(Instance, this))
        {
            Instance = null;
        }
    }
}

// A loot table: the items it can give and their weights.
public class ItemPool
{
    public ItemSpawnChance[] spawnChances;

    public ItemPool(params ItemSpawnChance[] spawnChances)
    {
        this.spawnChances = spawnChances;
        UpdateTotalWeight();
    }

    public ItemSpawnChance[] SpawnChances => spawnChances;

    /// <summary>The cached sum of the positive weights, as of the last UpdateTotalWeight.</summary>
    public float TotalWeight { get; private set; }

    public void UpdateTotalWeight()
    {
        var total = 0f;
        foreach (var chance in spawnChances)
        {
            total += Mathf.Max(0f, chance.spawnChanceWeight);
        }
        TotalWeight = total;
    }

    public struct ItemSpawnChance
    {
        public ItemType item;
        public float spawnChanceWeight;
    }
}

public class ItemSpawnerSettings
{
    public ItemPool aheadOfBallItemPool;
    public List<ItemPoolSettings> itemPools = new();

    public ItemPool AheadOfBallItemPool => aheadOfBallItemPool;
    public List<ItemPoolSettings> ItemPools => itemPools;

    public class ItemPoolSettings
    {
        public ItemPool pool;
    }
}

// One row of the options menu: a 0..1 slider that reports user changes.
public class SliderOption : MonoBehaviour
{
    private Action onValueChanged;
    private float current;

    public void Initialize(Action onValueChanged, float initialValue)
    {
        this.onValueChanged = onValueChanged;
        current = Mathf.Clamp01(initialValue);
    }

    /// <summary>Setting it to a different value calls the callback given to Initialize.</summary>
    public float value
    {
        get => current;
        set
        {
            var clamped = Mathf.Clamp01(value);
            if (clamped == current)
            {
                return;
            }
            current = clamped;
            onValueChanged?.Invoke();
        }
    }

    public float valueWithoutNotify
    {
        get => current;
        set => current = Mathf.Clamp01(value);
    }
}

public class MatchSetupRules : SingletonNetworkBehaviour<MatchSetupRules>
{
    public enum Rule
    {
        HittingOthersBallsEnabled,
        TeamModeEnabled
    }

    public enum Preset
    {
        Default,
        Custom
    }

    /// <summary>One item in one pool: pool 0 is the first-item (ahead of ball) pool, 1..n the regular pools.</summary>
    public struct ItemPoolId : IEquatable<ItemPoolId>
    {
        public int itemPoolIndex;
        public ItemType itemType;

        public static ItemPoolId Get(int itemPoolIndex, ItemType itemType) =>
            new() { itemPoolIndex = itemPoolIndex, itemType = itemType };

        public bool Equals(ItemPoolId other) => itemPoolIndex == other.itemPoolIndex && itemType == other.itemType;
        public override bool Equals(object obj) => obj is ItemPoolId other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(itemPoolIndex, itemType);
        public override string ToString() => $"{itemPoolIndex}:{itemType}";
    }

    /// <summary>The match's rules; the host changes them here.</summary>
    public static readonly Dictionary<Rule, bool> Rules = new()
    {
        [Rule.HittingOthersBallsEnabled] = true,
        [Rule.TeamModeEnabled] = false
    };

    public ItemSpawnerSettings itemSpawnerSettings = DefaultSpawnerSettings();
    public ItemType[] itemOrder = Array.Empty<ItemType>();
    public int[] itemOrderLookup = Array.Empty<int>();
    public Dictionary<ItemPoolId, float> spawnChanceWeights = new();
    public List<SliderOption> spawnChanceSliders = new();
    public int currentItemPoolIndex;
    public bool isPresetSuppressed;
    public bool currentItemPoolDirty;
    public GameObject itemPrefab;
    public Transform itemsParent;
    private bool initialized;

    public Preset CurrentPreset { get; private set; }

    public static bool GetValueAsBool(Rule rule) => Rules.TryGetValue(rule, out var on) && on;

    protected override void Awake()
    {
        base.Awake();
        itemsParent = Child(transform, "Items").transform;
        var templates = Child(transform, "Templates");
        templates.SetActive(false);
        // The row template: a label (localised text) and a slider.
        itemPrefab = Child(templates.transform, "ItemSpawnChance");
        var label = Child(itemPrefab.transform, "Label");
        label.AddComponent<LocalizeStringEvent>();
        label.AddComponent<TMP_Text>();
        Child(itemPrefab.transform, "Slider").AddComponent<SliderOption>();
    }

    private void Update()
    {
        // The options are set up once the object is live.
        if (!initialized)
        {
            Initialize();
        }
        if (currentItemPoolDirty)
        {
            currentItemPoolDirty = false;
            for (var i = 0; i < itemOrder.Length && i < spawnChanceSliders.Count; i++)
            {
                spawnChanceSliders[i].valueWithoutNotify = Weight(currentItemPoolIndex, itemOrder[i]) / 100f;
            }
        }
    }

    /// <summary>Builds the item order, the default weights (server) and one slider per game item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize()
    {
        initialized = true;
        for (var i = itemsParent.childCount - 1; i >= 0; i--)
        {
            Object.DestroyImmediate(itemsParent.GetChild(i).gameObject);
        }
        spawnChanceSliders.Clear();

        var order = new List<ItemType>();
        foreach (ItemType type in Enum.GetValues(typeof(ItemType)))
        {
            if (type != ItemType.None)
            {
                order.Add(type);
            }
        }
        itemOrder = order.ToArray();
        itemOrderLookup = new int[itemOrder.Length];
        for (var i = 0; i < itemOrder.Length; i++)
        {
            itemOrderLookup[(int)itemOrder[i] - 1] = i;
        }

        if (isServer)
        {
            for (var p = 0; p < 1 + itemSpawnerSettings.ItemPools.Count; p++)
            {
                foreach (var chance in GetPool(p).SpawnChances)
                {
                    spawnChanceWeights.TryAdd(ItemPoolId.Get(p, chance.item), chance.spawnChanceWeight);
                }
            }
        }

        foreach (var itemType in itemOrder)
        {
            var row = Object.Instantiate(itemPrefab);
            row.transform.SetParent(itemsParent);
            row.transform.localScale = Vector3.one;
            row.GetComponentInChildren<TMP_Text>().text = ItemCollection.GetItemName(itemType);
            var slider = row.GetComponentInChildren<SliderOption>();
            slider.Initialize(() => OnSliderChanged(slider, itemType), Weight(currentItemPoolIndex, itemType) / 100f);
            spawnChanceSliders.Add(slider);
        }
    }

    public void SetPreset(Preset preset)
    {
        CurrentPreset = preset;
    }

    /// <summary>Writes the weight from spawnChanceWeights into the pool's entry for that item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerUpdateSpawnChanceValue(ItemPoolId itemPoolRef)
    {
        var pool = GetPool(itemPoolRef.itemPoolIndex);
        if (!isServer || pool == null || !spawnChanceWeights.TryGetValue(itemPoolRef, out var weight))
        {
            return;
        }
        for (var i = 0; i < pool.spawnChances.Length; i++)
        {
            if (pool.spawnChances[i].item == itemPoolRef.itemType)
            {
                pool.spawnChances[i].spawnChanceWeight = weight;
                break;
            }
        }
        // Only the regular pools' cached totals are recomputed here; the first-item pool keeps its old one.
        if (itemPoolRef.itemPoolIndex > 0)
        {
            pool.UpdateTotalWeight();
        }
    }

    // A user's slider change: on the server it sets the weight (switching to the custom preset
    // unless a preset is being applied) and writes it into the pool.
    private void OnSliderChanged(SliderOption slider, ItemType itemType)
    {
        if (!isServer)
        {
            return;
        }
        var id = ItemPoolId.Get(currentItemPoolIndex, itemType);
        spawnChanceWeights[id] = slider.value * 100f;
        if (!isPresetSuppressed)
        {
            SetPreset(Preset.Custom);
        }
        ServerUpdateSpawnChanceValue(id);
    }

    private ItemPool GetPool(int index)
    {
        if (index == 0)
        {
            return itemSpawnerSettings.aheadOfBallItemPool;
        }
        return index > 0 && index <= itemSpawnerSettings.itemPools.Count ? itemSpawnerSettings.itemPools[index - 1].pool : null;
    }

    private float Weight(int poolIndex, ItemType itemType) =>
        spawnChanceWeights.TryGetValue(ItemPoolId.Get(poolIndex, itemType), out var weight) ? weight : 0f;

    private static GameObject Child(Transform parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent, false);
        return child;
    }

    // The game's pools, weights in the order of ItemType 1..9.
    private static ItemSpawnerSettings DefaultSpawnerSettings()
    {
        var settings = new ItemSpawnerSettings { aheadOfBallItemPool = Pool(40, 30, 0, 0, 20, 10, 0, 0, 0) };
        settings.itemPools.Add(new ItemSpawnerSettings.ItemPoolSettings { pool = Pool(20, 20, 10, 15, 5, 10, 15, 0, 5) });
        settings.itemPools.Add(new ItemSpawnerSettings.ItemPoolSettings { pool = Pool(10, 10, 15, 15, 10, 10, 10, 10, 10) });
        settings.itemPools.Add(new ItemSpawnerSettings.ItemPoolSettings { pool = Pool(5, 5, 10, 10, 20, 10, 10, 15, 15) });
        return settings;
    }

    private static ItemPool Pool(params float[] weights)
    {
        var chances = new ItemPool.ItemSpawnChance[weights.Length];
        for (var i = 0; i < weights.Length; i++)
        {
            chances[i] = new ItemPool.ItemSpawnChance { item = (ItemType)(i + 1), spawnChanceWeight = weights[i] };
        }
        return new ItemPool(chances);
    }
}
