// Stand-in for the game's hittable things (Assembly-CSharp): entities, golf balls, bounds, lock-on targets, holes.
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class Hittable : MonoBehaviour
{
    private Entity entity;

    public Entity AsEntity => entity != null ? entity : entity = GetComponent<Entity>();

    /// <summary>A ball hit by an item takes the item's velocity.</summary>
    public void HitWithItem(PlayerInventory hitter, ItemType itemType, ItemUseId itemUseId, Vector3 velocity)
    {
        var ball = AsEntity != null ? AsEntity.AsGolfBall : null;
        if (ball != null && ball.Rigidbody != null)
        {
            ball.Rigidbody.linearVelocity = velocity;
        }
    }
}

public class Entity : MonoBehaviour
{
    /// <summary>Every finished teleport, in order.</summary>
    public static readonly List<Entity> Teleports = new();

    private PlayerInfo playerInfo;
    private GolfBall golfBall;
    private LevelBoundsTracker boundsTracker;
    private bool isTeleporting;

    public PlayerInfo PlayerInfo => playerInfo != null ? playerInfo : playerInfo = GetComponent<PlayerInfo>();
    public bool IsPlayer => PlayerInfo != null;
    public GolfBall AsGolfBall => golfBall != null ? golfBall : golfBall = GetComponent<GolfBall>();

    public LevelBoundsTracker LevelBoundsTracker =>
        boundsTracker != null ? boundsTracker : boundsTracker = GetComponent<LevelBoundsTracker>();

    public void InformWillTeleport()
    {
        isTeleporting = true;
    }

    public void InformTeleported()
    {
        if (!isTeleporting)
        {
            Debug.LogWarning($"{name} teleported without InformWillTeleport.");
        }
        isTeleporting = false;
        Teleports.Add(this);
    }
}

public enum BallOutOfBoundsReturnState
{
    Normal,
    WaitingToReturn,
}

public class GolfBall : NetworkBehaviour
{
    private Rigidbody body;
    private Entity entity;

    public bool isInHole;

    public Rigidbody Rigidbody => body != null ? body : body = GetComponent<Rigidbody>();
    public Entity AsEntity => entity != null ? entity : entity = GetComponent<Entity>();
    public bool IsHidden { get; set; }
    public BallOutOfBoundsReturnState OutOfBoundsReturnState { get; set; }
    public Vector3 ServerLastStrokePosition { get; set; }
    public int RespawnCount { get; private set; }

    /// <summary>A respawned ball is at rest, in play and out of any hole.</summary>
    public void OnRespawned()
    {
        RespawnCount++;
        isInHole = false;
        OutOfBoundsReturnState = BallOutOfBoundsReturnState.Normal;
        if (Rigidbody != null)
        {
            Rigidbody.linearVelocity = Vector3.zero;
        }
    }
}

[Flags]
public enum BoundsState
{
    InBounds = 0,
    OutOfBounds = 1 << 0,
    InWaterHazard = 1 << 1,
    Returning = 1 << 2,
}

public static class BoundsStateExtensions
{
    public static bool IsInOutOfBoundsHazard(this BoundsState state) =>
        (state & (BoundsState.OutOfBounds | BoundsState.InWaterHazard)) != 0;

    public static bool HasState(this BoundsState state, BoundsState flag) => flag != 0 && (state & flag) == flag;
}

public class LevelBoundsTracker : MonoBehaviour
{
    public BoundsState AuthoritativeBoundsState { get; set; }

    /// <summary>Puts the object back at <paramref name="position"/>, at rest and in bounds.</summary>
    public void ServerReturnToBounds(Vector3 position, Quaternion rotation)
    {
        transform.SetPositionAndRotation(position, rotation);
        var body = GetComponent<Rigidbody>();
        if (body != null)
        {
            body.position = position;
            body.rotation = rotation;
            body.linearVelocity = Vector3.zero;
        }
        AuthoritativeBoundsState = BoundsState.InBounds;
    }
}

public class LockOnTarget : MonoBehaviour
{
    private Entity entity;

    public Entity AsEntity => entity != null ? entity : entity = GetComponent<Entity>();

    /// <summary>The middle of its collider, or its position without one.</summary>
    public Vector3 GetLockOnPosition()
    {
        var collider = GetComponent<Collider>();
        return collider != null && collider.enabled ? collider.bounds.center : transform.position;
    }

    private void OnEnable()
    {
        if (!LockOnTargetManager.Targets.Contains(this))
        {
            LockOnTargetManager.Targets.Add(this);
        }
    }

    private void OnDisable()
    {
        LockOnTargetManager.Targets.Remove(this);
    }
}

public static class LockOnTargetManager
{
    /// <summary>Every enabled LockOnTarget.</summary>
    public static readonly List<LockOnTarget> Targets = new();
}

public class GolfHoleTrigger : MonoBehaviour
{
    public Collider ballTrigger;
}
