// Stand-in for the game's player movement (Assembly-CSharp): facing, speed boost, dive and knockout.
using System;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class PlayerMovement : NetworkBehaviour
{
    public const float DiveDuration = 1f;
    public const float KnockedOutDuration = 3f;
    public const float RecoveryDuration = 1f;

    private Rigidbody body;
    private double speedBoostEnd;
    private double diveEnd;
    private double knockoutEnd;
    private double recoveryEnd;

    public CapsuleCollider UprightCollider { get; private set; }
    public float Yaw => transform.eulerAngles.y;
    public float SpeedBoostRemaining => (float)Math.Max(0d, speedBoostEnd - Time.timeAsDouble);
    public DivingState DivingState { get; private set; }
    public bool IsKnockedOut { get; private set; }
    public bool IsKnockedOutOrRecovering => IsKnockedOut || Time.timeAsDouble < recoveryEnd;
    public KnockoutType LastKnockoutType { get; private set; }
    public PlayerInventory LastKnockedOutBy { get; private set; }

    private void Awake()
    {
        body = GetComponent<Rigidbody>();
        UprightCollider = GetComponent<CapsuleCollider>();
    }

    private void Update()
    {
        var now = Time.timeAsDouble;
        if (DivingState != DivingState.None && now >= diveEnd)
        {
            DivingState = DivingState.None;
        }
        if (IsKnockedOut && now >= knockoutEnd)
        {
            IsKnockedOut = false;
            recoveryEnd = now + RecoveryDuration;
        }
    }

    public void AlignWithCameraImmediately()
    {
        var camera = GameManager.Camera;
        if (camera == null)
        {
            return;
        }
        var forward = camera.transform.forward;
        if (forward.x * forward.x + forward.z * forward.z < 1e-8f)
        {
            return;
        }
        var yaw = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
        transform.rotation = Quaternion.Euler(0f, yaw, 0f);
    }

    public void AddSpeedBoost(float duration)
    {
        speedBoostEnd = Math.Max(speedBoostEnd, Time.timeAsDouble + duration);
    }

    public bool TryDiveInternal(DiveType diveType, Vector3 velocity)
    {
        if (IsKnockedOutOrRecovering || DivingState != DivingState.None)
        {
            return false;
        }
        DivingState = DivingState.Diving;
        diveEnd = Time.timeAsDouble + DiveDuration;
        if (body != null)
        {
            body.linearVelocity = velocity;
        }
        return true;
    }

    /// <summary>
    /// False while recovering from an earlier knockout (the player can't be knocked out then);
    /// otherwise knocks out and throws the player, and isNewKnockout is false if already out.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryKnockOut(PlayerInventory responsiblePlayer, KnockoutType knockoutType, Vector3 knockbackVelocity,
        ItemUseId itemUseId, out bool isNewKnockout)
    {
        isNewKnockout = false;
        if (!IsKnockedOut && IsKnockedOutOrRecovering)
        {
            return false;
        }
        if (!IsKnockedOut)
        {
            isNewKnockout = true;
            IsKnockedOut = true;
            knockoutEnd = Time.timeAsDouble + KnockedOutDuration;
            DivingState = DivingState.None;
        }
        LastKnockoutType = knockoutType;
        LastKnockedOutBy = responsiblePlayer;
        if (body != null)
        {
            body.linearVelocity = knockbackVelocity;
        }
        return true;
    }
}
