// Stand-in for the game's math helpers and extension methods (Assembly-CSharp): BMath, FloatExtensions, VectorExtensions and TryGetComponentInParent.
using System;
using UnityEngine;

public static class BMath
{
    public static float Abs(float value) => MathF.Abs(value);
    public static float SinDeg(float degrees) => MathF.Sin(degrees * Mathf.Deg2Rad);
    public static float CosDeg(float degrees) => MathF.Cos(degrees * Mathf.Deg2Rad);
}

public static class FloatExtensions
{
    /// <summary>The same angle in [-180, 180).</summary>
    public static float WrapAngleDeg(this float degrees)
    {
        var wrapped = (degrees + 180f) % 360f;
        return (wrapped < 0f ? wrapped + 360f : wrapped) - 180f;
    }
}

public static class VectorExtensions
{
    private static readonly System.Random Random = new();

    public static Vector3 Horizontalized(this Vector3 vector) => new(vector.x, 0f, vector.z);

    /// <summary>The heading in degrees: 0 along +z, 90 along +x.</summary>
    public static float GetYawDeg(this Vector3 vector) => MathF.Atan2(vector.x, vector.z) * Mathf.Rad2Deg;

    /// <summary>The vector turned by a random angle of at most maxDegrees, about a random axis across it.</summary>
    public static Vector3 RandomlyRotatedDeg(this Vector3 vector, float maxDegrees)
    {
        var helper = MathF.Abs(vector.normalized.y) < 0.99f ? Vector3.up : Vector3.right;
        var across = Vector3.Cross(vector, helper).normalized;
        var spin = Quaternion.AngleAxis((float)Random.NextDouble() * 360f, vector.normalized);
        var axis = spin * across;
        return Quaternion.AngleAxis((float)Random.NextDouble() * maxDegrees, axis) * vector;
    }
}

public static class ComponentExtensions
{
    /// <summary>The first T on the component's object or one of its parents.</summary>
    public static bool TryGetComponentInParent<T>(this Component component, out T found) where T : Component
    {
        for (var node = component != null ? component.transform : null; node != null; node = node.parent)
        {
            Component match = node.GetComponent<T>();
            if (match != null)
            {
                found = (T)match;
                return true;
            }
        }
        found = null;
        return false;
    }
}
