// Stand-in for the game's smaller player parts (Assembly-CSharp): input, golfer, audio, animator, held equipment.
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class PlayerInput : NetworkBehaviour
{
    private PlayerInventory inventory;

    /// <summary>The aim button; set by the host.</summary>
    public bool IsHoldingAimSwing { get; set; }

    /// <summary>The camera sensitivity multiplier worked out by the last camera input update.</summary>
    public float CameraSensitivityFactor { get; private set; } = 1f;

    private void Awake()
    {
        inventory = GetComponent<PlayerInventory>();
    }

    private void Update()
    {
        if (isLocalPlayer && inventory != null)
        {
            UpdateCameraInput();
        }
    }

    // The railgun's zoomed aim slows the camera down.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCameraInput()
    {
        var factor = 1f;
        if (inventory.GetEffectivelyEquippedItem(true) == ItemType.Railgun && inventory.IsInFirstPersonAim)
        {
            factor = GameManager.ItemSettings.RailgunZoomCameraSensitivityFactor;
        }
        CameraSensitivityFactor = factor;
    }
}

public class PlayerGolfer : NetworkBehaviour
{
    public static RaycastHit[] raycastHitBuffer = new RaycastHit[64];

    public GolfBall OwnBall { get; internal set; }
}

public class PlayerAudio : NetworkBehaviour
{
    /// <summary>Every sound played: its name, the player it came from, where, and what it struck.</summary>
    public static readonly List<(string Sound, PlayerAudio Player, Vector3 Position, Hittable Struck)> Played = new();

    public void PlayElephantGunShotForAllClients()
    {
        Played.Add(("ElephantGunShot", this, transform.position, null));
    }

    public void PlayRegularBulletWhizzForAllClients(ItemType itemType, Hittable hitHittable, Vector3 localHitPoint,
        Vector3 worldHitPoint)
    {
        Played.Add(($"BulletWhizz {itemType}", this, worldHitPoint, hitHittable));
    }
}

public class PlayerAnimatorIo : MonoBehaviour
{
    internal Animator animator;

    private void Awake()
    {
        animator = GetComponentInChildren<Animator>();
    }

    public void SetIsChargingSwing(bool isChargingSwing)
    {
        if (animator != null)
        {
            animator.SetBool(Animator.StringToHash("IsChargingSwing"), isChargingSwing);
        }
    }

    public void SetSwingCharge(float swingCharge)
    {
        if (animator != null)
        {
            animator.SetFloat(Animator.StringToHash("SwingCharge"), swingCharge);
        }
    }

    public void SetIsSwinging(bool isSwinging)
    {
        if (animator != null)
        {
            animator.SetBool(Animator.StringToHash("IsSwinging"), isSwinging);
        }
    }
}

public class Equipment : MonoBehaviour
{
    public EquipmentType Type { get; }
    public bool HasCosmetics { get; }

    /// <summary>For the game's own prefabs: sets the two get-only properties as the serializer would.</summary>
    internal void Configure(EquipmentType type, bool hasCosmetics)
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
        typeof(Equipment).GetField("<Type>k__BackingField", flags).SetValue(this, type);
        typeof(Equipment).GetField("<HasCosmetics>k__BackingField", flags).SetValue(this, hasCosmetics);
    }
}

public class EquipmentSwitcher : MonoBehaviour
{
    public Equipment CurrentEquipment { get; private set; }

    /// <summary>Shows that equipment in this hand (None empties it); the previous one goes back.</summary>
    public void SetEquipment(EquipmentType type)
    {
        if (CurrentEquipment != null && CurrentEquipment.Type == type)
        {
            return;
        }
        if (CurrentEquipment != null)
        {
            EquipmentManager.ReturnEquipment(CurrentEquipment);
        }
        CurrentEquipment = null;
        if (type == EquipmentType.None)
        {
            return;
        }
        var equipment = EquipmentManager.GetUnusedEquipment(type);
        if (equipment == null)
        {
            return;
        }
        equipment.transform.SetParent(transform, false);
        equipment.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
        equipment.gameObject.SetActive(true);
        CurrentEquipment = equipment;
    }
}
