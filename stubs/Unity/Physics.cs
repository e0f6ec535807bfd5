// Stand-in for Unity's engine (UnityEngine): colliders, Rigidbody and raycasts against collider bounds.
using System.Collections.Generic;

namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal, Ignore }

public struct RaycastHit
{
    public Vector3 point { get; set; }

    public Vector3 normal { get; set; }

    public float distance { get; set; }

    public Collider collider { get; internal set; }
}

public class Collider : Component
{
    public bool enabled { get; set; } = true;

    public bool isTrigger { get; set; }

    // The axis-aligned world box around the collider.
    public Bounds bounds => WorldBounds();

    internal virtual Bounds WorldBounds() => new(transform.position, Vector3.zero);
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }

    public Vector3 size { get; set; } = Vector3.one;

    internal override Bounds WorldBounds() => transform.WorldBox(center, size);
}

public class SphereCollider : Collider
{
    public Vector3 center { get; set; }

    public float radius { get; set; } = 0.5f;

    internal override Bounds WorldBounds()
    {
        var s = transform.lossyScale;
        float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
        return new Bounds(transform.TransformPoint(center), Vector3.one * (2f * r));
    }
}

// Upright (along local y).
public class CapsuleCollider : Collider
{
    public Vector3 center { get; set; }

    public float height { get; set; } = 2f;

    public float radius { get; set; } = 0.5f;

    internal override Bounds WorldBounds() =>
        transform.WorldBox(center, new Vector3(2f * radius, Mathf.Max(height, 2f * radius), 2f * radius));
}

public class Rigidbody : Component
{
    public Vector3 position
    {
        get => transform.position;
        // The transform moves at once; in Unity, setting Rigidbody.position moves the body, and
        // the transform follows only after the next physics step.
        set => transform.position = value;
    }

    public Quaternion rotation
    {
        get => transform.rotation;
        set => transform.rotation = value;
    }

    public Vector3 linearVelocity { get; set; }
}

// Rays are tested against the world bounds of every enabled collider on an active object.
public static class Physics
{
    public const int DefaultRaycastLayers = -5;

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo,
        float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        hitInfo = default;
        bool found = false;
        foreach (var hit in Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
        {
            if (found && hit.distance >= hitInfo.distance) continue;
            hitInfo = hit;
            found = true;
        }
        return found;
    }

    // Unsorted, like Unity's.
    public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results,
        float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        int count = 0;
        foreach (var hit in Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
        {
            if (count == results.Length) break;
            results[count++] = hit;
        }
        return count;
    }

    static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
        QueryTriggerInteraction query)
    {
        var hits = new List<RaycastHit>();
        var dir = direction.normalized;
        if (dir.sqrMagnitude == 0f) return hits;
        foreach (var c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
        {
            if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
            if (c.isTrigger && query == QueryTriggerInteraction.Ignore) continue;
            // Hits are tested against the axis-aligned world box, so a ray can hit a sphere or a
            // rotated box at points where Unity's real shape would be missed.
            if (c.bounds.Hit(origin, dir, out float t, out var normal) && t <= maxDistance)
            {
                hits.Add(new RaycastHit { point = origin + dir * t, normal = normal, distance = t, collider = c });
            }
        }
        return hits;
    }
}
