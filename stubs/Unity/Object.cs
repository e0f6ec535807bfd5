// Stand-in for Unity's engine (UnityEngine): objects, game objects, components and behaviours with their lifecycle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine;

[Flags]
public enum HideFlags
{
    DontSave = 52,
    HideAndDontSave = 61,
}

public enum PrimitiveType { Sphere = 0, Cylinder = 2, Cube = 3 }

public enum FindObjectsInactive { Exclude, Include }

public enum FindObjectsSortMode { None }

public class Object
{
    internal string _name = "";
    internal bool destroyed;

    public string name
    {
        get => this is Component c ? c.gameObject._name : _name;
        set
        {
            if (this is Component c) c.gameObject._name = value;
            else _name = value;
        }
    }

    public HideFlags hideFlags { get; set; }

    // A destroyed object compares equal to null, as in Unity.
    public static bool operator ==(Object a, Object b) =>
        a is null ? b is null || b.destroyed : b is null ? a.destroyed : ReferenceEquals(a, b);

    public static bool operator !=(Object a, Object b) => !(a == b);

    public static implicit operator bool(Object o) => o is not null && !o.destroyed;

    public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;

    public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

    public override string ToString() => $"{name} ({GetType().Name})";

    // Takes effect at the end of the frame (EngineLoop.Step).
    public static void Destroy(Object obj)
    {
        if (obj) EngineLoop.pendingDestroy.Add(obj);
    }

    public static void DestroyImmediate(Object obj) => Kill(obj);

    public static void DontDestroyOnLoad(Object target)
    {
        var go = target as GameObject ?? (target as Component)?.gameObject;
        if (go) go.transform.root.gameObject.kept = true;
    }

    internal static void Kill(Object obj)
    {
        // A Transform passed on its own is ignored without any message, whereas Unity refuses to
        // destroy a Transform component and reports an error.
        if (!obj || obj is Transform) return;
        if (obj is GameObject go)
        {
            go.destroyed = true;
            foreach (var c in go.components.ToArray())
            {
                if (c is not Transform) Kill(c);
            }
            foreach (var child in go.transform.children.ToArray()) Kill(child.gameObject);
            go.transform._parent?.children.Remove(go.transform);
            go.transform.destroyed = true;
            GameObject.All.Remove(go);
            return;
        }
        if (obj is Component component)
        {
            if (component is MonoBehaviour m)
            {
                if (m.running)
                {
                    m.running = false;
                    EngineLoop.Call(m, "OnDisable");
                }
                if (m.awoken) EngineLoop.Call(m, "OnDestroy");
                EngineLoop.StopAll(m);
            }
            component.gameObject.components.Remove(component);
        }
        obj.destroyed = true;
    }

    // Deep-copies the hierarchy of a GameObject (or of a component's object) and returns the
    // copy of original. Component fields are copied shallowly; references into the copied
    // hierarchy point at the copies.
    public static T Instantiate<T>(T original, Transform parent = null) where T : Object
    {
        // Only game objects and components can be copied here; Unity's Instantiate also copies
        // other objects such as materials, which this stub rejects with NotSupportedException.
        var source = original as GameObject ?? (original as Component)?.gameObject
            ?? throw new NotSupportedException("Only GameObjects and components can be instantiated.");
        var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
        var copy = CopyTree(source, map);
        foreach (var pair in map)
        {
            if (pair.Key is Component from && from is not Transform) CopyFields(from, (Component)pair.Value, map);
        }
        copy._name = source._name + "(Clone)";
        if (parent is not null)
        {
            copy.transform._parent = parent;
            parent.children.Add(copy.transform);
        }
        else
        {
            copy.transform.lp = source.transform.position;
            copy.transform.lr = source.transform.rotation;
        }
        if (copy.activeInHierarchy) copy.Propagate(true);
        return (T)map[original];
    }

    static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
    {
        var copy = new GameObject(source._name) { layer = source.layer, active = source.active };
        var t = copy.transform;
        t.lp = source.transform.lp;
        t.lr = source.transform.lr;
        t.ls = source.transform.ls;
        map[source] = copy;
        map[source.transform] = t;
        foreach (var c in source.components)
        {
            if (c is Transform) continue;
            var made = (Component)RuntimeHelpers.GetUninitializedObject(c.GetType());
            made._name = "";
            made.gameObject = copy;
            if (c is Behaviour b) ((Behaviour)made)._enabled = b._enabled;
            copy.components.Add(made);
            map[c] = made;
        }
        foreach (var child in source.transform.children)
        {
            var childCopy = CopyTree(child.gameObject, map).transform;
            childCopy._parent = t;
            t.children.Add(childCopy);
        }
        return copy;
    }

    static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
    {
        // Copies every field declared below MonoBehaviour, public or private, serialized or not,
        // where Unity's Instantiate copies only serialized fields and leaves the rest at their
        // initial values.
        for (var type = from.GetType(); type != typeof(MonoBehaviour) && type != typeof(Behaviour)
                                        && type != typeof(Component); type = type.BaseType)
        {
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                                 BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                field.SetValue(to, Remap(field.GetValue(from), map));
            }
        }
        to.OnCopied();
    }

    static object Remap(object value, Dictionary<Object, Object> map)
    {
        if (value is Object o) return map.TryGetValue(o, out var copy) ? copy : o;
        // Only arrays get a new instance; a List or a serializable class held in a field is shared
        // with the original and its references are not redirected, whereas Unity gives the copy
        // its own list or object with references into the copied hierarchy remapped.
        if (value is not Array array) return value;
        var clone = (Array)array.Clone();
        if (clone.Rank == 1 && !clone.GetType().GetElementType().IsValueType)
        {
            for (int i = 0; i < clone.Length; i++) clone.SetValue(Remap(clone.GetValue(i), map), i);
        }
        return clone;
    }

    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
        FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

    public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
        where T : Object
    {
        var found = new List<T>();
        foreach (var go in GameObject.All)
        {
            if (findObjectsInactive == FindObjectsInactive.Exclude && !go.activeInHierarchy) continue;
            if (go is T self) found.Add(self);
            foreach (var c in go.components)
            {
                if (c is T t) found.Add(t);
            }
        }
        return found.ToArray();
    }
}

public sealed class GameObject : Object
{
    // Every live game object, in creation order: the engine loop and the finds walk it.
    internal static readonly List<GameObject> All = new();
    static Material defaultMaterial;

    internal readonly List<Component> components = new();
    internal bool active = true;
    internal bool kept;

    public GameObject(string name = "New Game Object")
    {
        _name = name;
        transform = new Transform { gameObject = this };
        components.Add(transform);
        All.Add(this);
    }

    public Transform transform { get; }

    public int layer { get; set; }

    public bool activeSelf => active;

    public bool activeInHierarchy =>
        active && (transform._parent is null || transform._parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (active == value) return;
        bool was = activeInHierarchy;
        active = value;
        if (was != activeInHierarchy) Propagate(!was);
    }

    // Wakes/enables (or disables) the behaviours of this object and of its active children.
    internal void Propagate(bool on)
    {
        foreach (var c in components.ToArray())
        {
            if (c is not MonoBehaviour m || m.destroyed) continue;
            if (on) m.Activate();
            else m.Deactivate();
        }
        foreach (var child in transform.children.ToArray())
        {
            if (child.gameObject.active) child.gameObject.Propagate(on);
        }
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type componentType)
    {
        var c = (Component)Activator.CreateInstance(componentType, true);
        c.gameObject = this;
        components.Add(c);
        if (c is MonoBehaviour m) m.Activate();
        return c;
    }

    public T GetComponent<T>()
    {
        foreach (var c in components)
        {
            if (c is T t) return t;
        }
        return default;
    }

    public T GetComponentInChildren<T>(bool includeInactive = false)
    {
        var all = GetComponentsInChildren<T>(includeInactive);
        return all.Length > 0 ? all[0] : default;
    }

    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        Collect(found, includeInactive);
        return found.ToArray();
    }

    void Collect<T>(List<T> found, bool includeInactive)
    {
        if (!includeInactive && !activeInHierarchy) return;
        foreach (var c in components)
        {
            if (c is T t) found.Add(t);
        }
        foreach (var child in transform.children) child.gameObject.Collect(found, includeInactive);
    }

    // A mesh renderer with the shared default material and the shape's collider.
    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        // Unlike Unity, the primitive gets no MeshFilter and no mesh, only a renderer with local
        // bounds and a collider.
        var go = new GameObject(type.ToString());
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = defaultMaterial ??= new Material(Shader.Find("Standard")) { name = "Default-Material" };
        switch (type)
        {
            case PrimitiveType.Cube:
                go.AddComponent<BoxCollider>();
                break;
            case PrimitiveType.Sphere:
                go.AddComponent<SphereCollider>();
                break;
            default:
                go.AddComponent<CapsuleCollider>();
                renderer.localBounds = new Bounds(Vector3.zero, new Vector3(1f, 2f, 1f));
                break;
        }
        return go;
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }

    public Transform transform => gameObject.transform;

    public T GetComponent<T>() => gameObject.GetComponent<T>();

    public T GetComponentInChildren<T>(bool includeInactive = false) =>
        gameObject.GetComponentInChildren<T>(includeInactive);

    public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
        gameObject.GetComponentsInChildren<T>(includeInactive);

    // Called on an Instantiate copy after its fields were copied.
    internal virtual void OnCopied()
    {
    }
}

public class Behaviour : Component
{
    internal bool _enabled = true;

    public bool enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value) return;
            _enabled = value;
            (this as MonoBehaviour)?.Refresh();
        }
    }
}

public class MonoBehaviour : Behaviour
{
    internal bool awoken;
    internal bool running;

    public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.Start(this, routine);

    public void StopCoroutine(Coroutine routine)
    {
        if (routine != null) routine.done = true;
    }

    internal void Activate()
    {
        if (destroyed || !gameObject.activeInHierarchy) return;
        if (!awoken)
        {
            awoken = true;
            EngineLoop.Call(this, "Awake");
        }
        Refresh();
    }

    internal void Deactivate()
    {
        Refresh();
        EngineLoop.StopAll(this);
    }

    // Raises OnEnable / OnDisable when the enabled-and-active state changes.
    internal void Refresh()
    {
        bool should = awoken && _enabled && !destroyed && gameObject.activeInHierarchy;
        if (should == running) return;
        running = should;
        EngineLoop.Call(this, should ? "OnEnable" : "OnDisable");
    }
}

public sealed class Coroutine
{
    internal MonoBehaviour owner;
    internal readonly Stack<IEnumerator> stack = new();
    internal int frame;
    internal double until;
    internal Coroutine waitFor;
    internal bool done;
}

public sealed class WaitForSeconds
{
    internal readonly float seconds;

    public WaitForSeconds(float seconds) => this.seconds = seconds;
}
