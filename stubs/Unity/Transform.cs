// Stand-in for Unity's engine (UnityEngine): Transform, with local values composed through the parent chain.
using System.Collections.Generic;

namespace UnityEngine;

public class Transform : Component
{
    internal Vector3 lp;
    internal Quaternion lr = Quaternion.identity;
    internal Vector3 ls = Vector3.one;
    internal Transform _parent;
    internal readonly List<Transform> children = new();

    internal Transform()
    {
    }

    public Transform parent
    {
        get => _parent;
        set => SetParent(value);
    }

    internal Transform root => _parent is null ? this : _parent.root;

    public Vector3 localPosition
    {
        get => lp;
        set => lp = value;
    }

    public Quaternion localRotation
    {
        get => lr;
        set => lr = value;
    }

    public Vector3 localScale
    {
        get => ls;
        set => ls = value;
    }

    public Vector3 position
    {
        get => _parent is null ? lp : _parent.TransformPoint(lp);
        set => lp = _parent is null ? value : _parent.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => _parent is null ? lr : _parent.rotation * lr;
        set => lr = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
    }

    public Vector3 lossyScale => _parent is null ? ls : Vector3.Scale(_parent.lossyScale, ls);

    public Vector3 eulerAngles
    {
        get => rotation.eulerAngles;
        set => rotation = Quaternion.Euler(value.x, value.y, value.z);
    }

    public Vector3 forward => rotation * Vector3.forward;

    public Vector3 up => rotation * Vector3.up;

    public int childCount => children.Count;

    public Transform GetChild(int index) => children[index];

    public Vector3 TransformPoint(Vector3 position)
    {
        var p = lp + lr * Vector3.Scale(ls, position);
        return _parent is null ? p : _parent.TransformPoint(p);
    }

    public Vector3 InverseTransformPoint(Vector3 position)
    {
        if (_parent is not null) position = _parent.InverseTransformPoint(position);
        return Divide(Quaternion.Inverse(lr) * (position - lp), ls);
    }

    public Vector3 TransformVector(Vector3 vector)
    {
        var v = lr * Vector3.Scale(ls, vector);
        return _parent is null ? v : _parent.TransformVector(v);
    }

    /// <summary>
    /// No check stops parenting a transform under itself or one of its descendants, which Unity
    /// refuses with an error; here it would make a loop in the parent chain.
    /// </summary>
    public void SetParent(Transform parent, bool worldPositionStays = true)
    {
        bool was = gameObject.activeInHierarchy;
        var p = position;
        var r = rotation;
        var s = lossyScale;
        _parent?.children.Remove(this);
        _parent = parent;
        parent?.children.Add(this);
        if (worldPositionStays)
        {
            position = p;
            rotation = r;
            ls = parent is null ? s : Divide(s, parent.lossyScale);
        }
        if (was != gameObject.activeInHierarchy) gameObject.Propagate(!was);
    }

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }

    public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
    {
        lp = localPosition;
        lr = localRotation;
    }

    // Slash-separated names of descendants; the first child with a matching name wins.
    public Transform Find(string n)
    {
        var at = this;
        foreach (var part in n.Split('/'))
        {
            Transform next = null;
            foreach (var child in at.children)
            {
                if (child.name == part)
                {
                    next = child;
                    break;
                }
            }
            if (next is null) return null;
            at = next;
        }
        return at;
    }

    // The world axis-aligned box around a local box.
    internal Bounds WorldBox(Vector3 center, Vector3 size)
    {
        var box = new Bounds(TransformPoint(center), Vector3.zero);
        for (int i = 0; i < 8; i++)
        {
            var corner = new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1);
            box.Encapsulate(TransformPoint(center + Vector3.Scale(size * 0.5f, corner)));
        }
        return box;
    }

    static Vector3 Divide(Vector3 a, Vector3 b) =>
        new(b.x == 0f ? 0f : a.x / b.x, b.y == 0f ? 0f : a.y / b.y, b.z == 0f ? 0f : a.z / b.z);
}
