// Stand-in for the game's held equipment catalogue and pool (Assembly-CSharp): EquipmentSettings, EquipmentCollection, EquipmentManager.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// The game fills these from its assets; a mod writes the get-only properties through their backing fields.
public class EquipmentSettings
{
    public EquipmentSettings()
    {
    }

    internal EquipmentSettings(EquipmentType type, Equipment prefab)
    {
        Type = type;
        Prefab = prefab;
    }

    public EquipmentType Type { get; }
    public Equipment Prefab { get; }
}

public static class EquipmentCollection
{
    private static readonly Dictionary<EquipmentType, EquipmentSettings> Settings = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool TryGetEquipmentSettings(EquipmentType type, out EquipmentSettings equipmentSettings)
    {
        equipmentSettings = Own(type);
        return equipmentSettings != null;
    }

    // The game's own settings for the type, its prefab built on first use (and again if it was
    // destroyed); null for None and for types the game does not have.
    internal static EquipmentSettings Own(EquipmentType type)
    {
        if (Settings.TryGetValue(type, out var settings) && settings.Prefab != null)
        {
            return settings;
        }
        var prefab = BuildPrefab(type);
        return prefab == null ? null : Settings[type] = new EquipmentSettings(type, prefab);
    }

    // An inactive, scene-independent model made of primitives (no colliders) with its Equipment.
    private static Equipment BuildPrefab(EquipmentType type)
    {
        var root = new GameObject(type.ToString());
        root.SetActive(false);
        var wood = new Color(0.55f, 0.3f, 0.15f);
        var steel = new Color(0.6f, 0.62f, 0.65f);
        switch (type)
        {
            case EquipmentType.Violin:
                Part(root, PrimitiveType.Sphere, new Vector3(0f, 0f, 0.1f), new Vector3(0.2f, 0.06f, 0.3f), wood);
                Part(root, PrimitiveType.Cube, new Vector3(0f, 0f, 0.35f), new Vector3(0.04f, 0.03f, 0.25f), Color.black);
                break;
            case EquipmentType.Hammer:
                Part(root, PrimitiveType.Cylinder, new Vector3(0f, 0.2f, 0f), new Vector3(0.04f, 0.2f, 0.04f), wood);
                Part(root, PrimitiveType.Cube, new Vector3(0f, 0.42f, 0f), new Vector3(0.22f, 0.1f, 0.1f), steel);
                break;
            case EquipmentType.ElephantGun:
                Part(root, PrimitiveType.Cube, new Vector3(0f, 0f, -0.1f), new Vector3(0.06f, 0.1f, 0.35f), wood);
                Part(root, PrimitiveType.Cylinder, new Vector3(0f, 0.03f, 0.35f), new Vector3(0.05f, 0.25f, 0.05f),
                    steel, Quaternion.Euler(90f, 0f, 0f));
                break;
            case EquipmentType.Anvil:
                Part(root, PrimitiveType.Cube, Vector3.zero, new Vector3(0.2f, 0.1f, 0.12f), steel);
                Part(root, PrimitiveType.Cube, new Vector3(0f, 0.1f, 0f), new Vector3(0.32f, 0.08f, 0.14f), steel);
                break;
            case EquipmentType.RainbowBall:
                Part(root, PrimitiveType.Sphere, Vector3.zero, Vector3.one * 0.12f, new Color(0.9f, 0.3f, 0.8f));
                break;
            default:
                Object.DestroyImmediate(root);
                return null;
        }
        var equipment = root.AddComponent<Equipment>();
        equipment.Configure(type, false);
        Object.DontDestroyOnLoad(root);
        return equipment;
    }

    private static void Part(GameObject root, PrimitiveType shape, Vector3 localPosition, Vector3 localScale,
        Color colour, Quaternion? localRotation = null)
    {
        var part = GameObject.CreatePrimitive(shape);
        part.transform.SetParent(root.transform, false);
        part.transform.localPosition = localPosition;
        part.transform.localRotation = localRotation ?? Quaternion.identity;
        part.transform.localScale = localScale;
        Object.DestroyImmediate(part.GetComponent<Collider>());
        var renderer = part.GetComponent<Renderer>();
        renderer.sharedMaterial = new Material(renderer.sharedMaterial) { name = $"{root.name}_{shape}", color = colour };
    }
}

// The game's pool of held models: a switcher takes one and gives it back when the hand changes.
public static class EquipmentManager
{
    private static readonly Dictionary<EquipmentType, Stack<Equipment>> Unused = new();

    public static Equipment GetUnusedEquipment(EquipmentType type) => GetUnusedEquipmentInternal(type);

    /// <summary>Puts a game model back in the pool (inactive, unparented); anything else is destroyed.</summary>
    public static void ReturnEquipment(Equipment equipment)
    {
        if (equipment == null)
        {
            return;
        }
        if (EquipmentCollection.Own(equipment.Type) == null)
        {
            Object.Destroy(equipment.gameObject);
            return;
        }
        equipment.gameObject.SetActive(false);
        equipment.transform.SetParent(null, false);
        Pool(equipment.Type).Push(equipment);
    }

    // An inactive copy of the type's prefab, from the pool when one is free; null for None or an unknown type.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Equipment GetUnusedEquipmentInternal(EquipmentType type)
    {
        var settings = type == EquipmentType.None ? null : EquipmentCollection.Own(type);
        if (settings == null)
        {
            return null;
        }
        var pool = Pool(type);
        while (pool.Count > 0)
        {
            var pooled = pool.Pop();
            if (pooled != null)
            {
                return pooled;
            }
        }
        var copy = Object.Instantiate(settings.Prefab);
        copy.gameObject.SetActive(false);
        Object.DontDestroyOnLoad(copy.gameObject);
        return copy;
    }

    private static Stack<Equipment> Pool(EquipmentType type)
    {
        if (!Unused.TryGetValue(type, out var pool))
        {
            Unused[type] = pool = new Stack<Equipment>();
        }
        return pool;
    }
}
