// Stand-in for the game's pooled effects (Assembly-CSharp): VfxManager, keeping a record of what it plays.
using System.Collections.Generic;
using UnityEngine;

public static class VfxManager
{
    /// <summary>Every effect played on this machine; a zero scale is recorded as the prefab's own (one).</summary>
    public static readonly List<(VfxType Type, Vector3 Position, Quaternion Rotation, Vector3 Scale)> Played = new();

    /// <summary>Every elephant-gun miss sent to all clients: the shooter and the shot direction.</summary>
    public static readonly List<(PlayerInventory Shooter, Vector3 Direction)> ElephantGunMisses = new();

    /// <summary>Every elephant-gun hit sent to all clients: the shooter and where it struck.</summary>
    public static readonly List<(PlayerInventory Shooter, GunShotHitVfxData Hit)> ElephantGunHits = new();

    public static void PlayPooledVfxLocalOnly(VfxType vfxType, Vector3 position, Quaternion rotation,
        Vector3 localScale = default, int variant = 0, bool followParent = false, float delay = 0f,
        Transform parent = null)
    {
        Played.Add((vfxType, position, rotation, localScale == Vector3.zero ? Vector3.one : localScale));
    }

    public static void PlayElephantGunMissForAllClients(PlayerInventory inventory, Vector3 direction)
    {
        ElephantGunMisses.Add((inventory, direction));
    }

    public static void PlayElephantGunHitForAllClients(PlayerInventory inventory, GunShotHitVfxData hitData)
    {
        ElephantGunHits.Add((inventory, hitData));
    }

    public struct GunShotHitVfxData
    {
        public Hittable hitHittable;
        public bool isReflected;
        public Vector3 localHitPoint;
        public Vector3 worldHitPoint;

        public GunShotHitVfxData(Hittable hitHittable, bool isReflected, Vector3 localHitPoint, Vector3 worldHitPoint)
        {
            this.hitHittable = hitHittable;
            this.isReflected = isReflected;
            this.localHitPoint = localHitPoint;
            this.worldHitPoint = worldHitPoint;
        }
    }
}
