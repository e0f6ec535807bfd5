// Stand-in for the game's player inventory (Assembly-CSharp): item slots, the equipped item, its use.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public struct InventorySlot
{
    public ItemType itemType;
    public int remainingUses;

    public InventorySlot(ItemType itemType, int remainingUses)
    {
        this.itemType = itemType;
        this.remainingUses = remainingUses;
    }
}

public readonly struct ItemUseId : IEquatable<ItemUseId>
{
    public readonly uint userNetId;
    public readonly int index;
    public readonly ItemType itemType;

    public ItemUseId(uint userNetId, int index, ItemType itemType)
    {
        this.userNetId = userNetId;
        this.index = index;
        this.itemType = itemType;
    }

    public bool Equals(ItemUseId other) =>
        userNetId == other.userNetId && index == other.index && itemType == other.itemType;

    public override bool Equals(object obj) => obj is ItemUseId other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(userNetId, index, itemType);

    public override string ToString() => $"{itemType}#{index} of {userNetId}";
}

public class PlayerInventory : NetworkBehaviour
{
    /// <summary>Every use that the game's own TryUseItem made: (user, item).</summary>
    public static readonly List<(PlayerInventory User, ItemType Item)> GameItemUses = new();

    public List<InventorySlot> slots = new();
    public Coroutine itemUseRoutine;
    public bool isUpdateLoopRunning;

    private PlayerInfo playerInfo;
    private int currentItemUseIndex;
    private ItemType switchersShowing;
    private readonly List<LockOnTarget> itemTargets = new();
    private LockOnTarget lockOnTarget;

    public PlayerInfo PlayerInfo => playerInfo != null ? playerInfo : playerInfo = GetComponent<PlayerInfo>();
    public int EquippedItemIndex { get; private set; } = -1;
    public ItemUseType CurrentItemUse { get; private set; }
    public double ItemUseTimestamp { get; set; }
    public bool IsInFirstPersonAim { get; private set; }

    public bool IsAimingItem =>
        PlayerInfo != null && PlayerInfo.Input != null && PlayerInfo.Input.IsHoldingAimSwing &&
        GetEffectivelyEquippedItem(true) != ItemType.None && !IsKnockedOut;

    private bool IsKnockedOut => PlayerInfo != null && PlayerInfo.Movement != null &&
                                 PlayerInfo.Movement.IsKnockedOutOrRecovering;

    /// <summary>Host helper: puts an item in a new slot (equipping it when nothing is) and returns the slot.</summary>
    public int ServerAddItem(ItemType itemType, int uses)
    {
        slots.Add(new InventorySlot(itemType, uses));
        if (EquippedItemIndex < 0)
        {
            EquippedItemIndex = slots.Count - 1;
        }
        return slots.Count - 1;
    }

    /// <summary>Host helper: equips slot <paramref name="index"/> (-1 for empty hands).</summary>
    public void SelectSlot(int index)
    {
        EquippedItemIndex = index >= 0 && index < slots.Count ? index : -1;
    }

    private void Update()
    {
        if (isLocalPlayer)
        {
            IsInFirstPersonAim = ShouldBeInFirstPersonAim();
            UpdateIsUpdateLoopRunning();
        }
        var shown = GetEffectivelyEquippedItem(false);
        if (shown != switchersShowing)
        {
            switchersShowing = shown;
            LocalPlayerUpdateEquipmentSwitchers();
        }
    }

    public InventorySlot GetEffectiveSlot(int index) =>
        index >= 0 && index < slots.Count ? slots[index] : new InventorySlot(ItemType.None, 0);

    /// <summary>The equipped item; while knocked out the hands are empty unless <paramref name="includeHidden"/>.</summary>
    public ItemType GetEffectivelyEquippedItem(bool includeHidden)
    {
        if (!includeHidden && IsKnockedOut)
        {
            return ItemType.None;
        }
        return GetEffectiveSlot(EquippedItemIndex).itemType;
    }

    public bool CanUseEquippedItem(bool isAlternativeUse, bool isAirhornReaction, out ItemType itemType,
        out int slotIndex, out bool shouldEatInput, out bool isBusy)
    {
        slotIndex = EquippedItemIndex;
        var slot = GetEffectiveSlot(slotIndex);
        itemType = slot.itemType;
        isBusy = CurrentItemUse != ItemUseType.None;
        // A press meant for an item is eaten, unless it is only the flinch from an airhorn.
        shouldEatInput = itemType != ItemType.None && !isAirhornReaction;
        // An item that never allows a use without aiming waits for the aim.
        var needsAim = ItemCollection.TryGetItemData(itemType, out var itemData) &&
                       itemData.NonAimUse == ItemNonAimingUse.NeverAllow && !IsAimingItem;
        return itemType != ItemType.None && slot.remainingUses > 0 && !IsKnockedOut && !isBusy && !needsAim;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryUseItem(bool isAirhornReaction, out bool shouldEatInput)
    {
        if (!CanUseEquippedItem(false, isAirhornReaction, out var itemType, out _, out shouldEatInput, out _))
        {
            return false;
        }
        ItemUseTimestamp = Time.timeAsDouble;
        GameItemUses.Add((this, itemType));
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropItem()
    {
        if (EquippedItemIndex < 0 || EquippedItemIndex >= slots.Count)
        {
            return;
        }
        CancelItemUse();
        slots.RemoveAt(EquippedItemIndex);
        EquippedItemIndex = -1;
    }

    /// <summary>The game's own aimed items run the update loop while they are aimed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateIsUpdateLoopRunning()
    {
        var item = GetEffectivelyEquippedItem(true);
        var shouldBeRunning = IsAimingItem && (item == ItemType.Railgun || item == ItemType.ElephantGun);
        if (shouldBeRunning == isUpdateLoopRunning)
        {
            return;
        }
        isUpdateLoopRunning = shouldBeRunning;
        LockOnTargetUiManager.ClearTargets();
        ClearItemTargets();
        LocalPlayerSetLockOnTarget(null);
        if (shouldBeRunning)
        {
            BUpdate.RegisterCallback(this, BUpdateLoopType.Update);
        }
        else
        {
            BUpdate.DeregisterCallback(this, BUpdateLoopType.Update);
        }
    }

    /// <summary>Puts the equipped game item's equipment (the one of the same name) in the right hand.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LocalPlayerUpdateEquipmentSwitchers()
    {
        var info = PlayerInfo;
        if (info == null)
        {
            return;
        }
        var item = GetEffectivelyEquippedItem(false);
        var equipment = Enum.TryParse(item.ToString(), out EquipmentType named) ? named : EquipmentType.None;
        if (info.RightHandEquipmentSwitcher != null)
        {
            info.RightHandEquipmentSwitcher.SetEquipment(equipment);
        }
        if (info.LeftHandEquipmentSwitcher != null)
        {
            info.LeftHandEquipmentSwitcher.SetEquipment(EquipmentType.None);
        }
        var animator = info.AnimatorIo != null ? info.AnimatorIo.animator : null;
        if (animator != null && item != ItemType.None)
        {
            animator.SetBool(Animator.StringToHash("IsFlourishing"), true);
        }
    }

    /// <summary>The game's first-person items are aimed in first person.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool ShouldBeInFirstPersonAim()
    {
        var item = GetEffectivelyEquippedItem(true);
        return (item == ItemType.Railgun || item == ItemType.ElephantGun) && IsAimingItem;
    }

    public void SetCurrentItemUse(ItemUseType itemUse)
    {
        CurrentItemUse = itemUse;
    }

    public void CancelItemUse()
    {
        if (itemUseRoutine != null)
        {
            StopCoroutine(itemUseRoutine);
            itemUseRoutine = null;
        }
        CurrentItemUse = ItemUseType.None;
    }

    public void CancelItemFlourish()
    {
        var animator = PlayerInfo != null && PlayerInfo.AnimatorIo != null ? PlayerInfo.AnimatorIo.animator : null;
        if (animator != null)
        {
            animator.SetBool(Animator.StringToHash("IsFlourishing"), false);
        }
    }

    public void ClearItemTargets()
    {
        itemTargets.Clear();
    }

    public void LocalPlayerSetLockOnTarget(LockOnTarget target)
    {
        lockOnTarget = target;
        if (target != null)
        {
            LockOnTargetUiManager.Shown.Add(target);
        }
    }

    public ItemUseId IncrementAndGetCurrentItemUseId(ItemType itemType)
    {
        currentItemUseIndex++;
        return new ItemUseId(netId, currentItemUseIndex, itemType);
    }

    public void DecrementUseFromSlotAt(int index)
    {
        if (index < 0 || index >= slots.Count)
        {
            return;
        }
        var slot = slots[index];
        slot.remainingUses = Math.Max(0, slot.remainingUses - 1);
        slots[index] = slot;
    }

    public void RemoveIfOutOfUses(int index, bool wasPickedUp = false)
    {
        if (index < 0 || index >= slots.Count || slots[index].remainingUses > 0)
        {
            return;
        }
        slots.RemoveAt(index);
        if (EquippedItemIndex == index)
        {
            EquippedItemIndex = -1;
        }
        else if (EquippedItemIndex > index)
        {
            EquippedItemIndex--;
        }
    }

    /// <summary>
    /// Picks the nearest of the first <paramref name="hitCount"/> hits that is not the shooter (nor
    /// <paramref name="ignoredHittable"/>); the Hittable in its parents, if any, is what it impacted.
    /// </summary>
    public bool TryParseFirearmRaycastResults(RaycastHit[] hits, int hitCount, Hittable ignoredHittable,
        ref RaycastHit raycastResult, ref Hittable raycastResultImpacted)
    {
        var found = false;
        var nearest = float.MaxValue;
        for (var i = 0; i < hitCount && i < hits.Length; i++)
        {
            var hit = hits[i];
            if (hit.collider == null || hit.distance >= nearest)
            {
                continue;
            }
            if (InParents<PlayerInventory>(hit.collider) == this)
            {
                continue;
            }
            var hittable = InParents<Hittable>(hit.collider);
            if (hittable != null && hittable == ignoredHittable)
            {
                continue;
            }
            found = true;
            nearest = hit.distance;
            raycastResult = hit;
            raycastResultImpacted = hittable;
        }
        return found;
    }

    public bool CanHitWithGunshot(Hittable hittable, Hittable ignoredHittable)
    {
        if (hittable == null || hittable == ignoredHittable || !hittable.enabled ||
            !hittable.gameObject.activeInHierarchy)
        {
            return false;
        }
        return InParents<PlayerInventory>(hittable) != this;
    }

    private static T InParents<T>(Component component) where T : Component
    {
        for (var node = component.transform; node != null; node = node.parent)
        {
            var found = node.GetComponent<T>();
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    public void LocalPlayerUpdateAimingReticle()
    {
        var item = GetEffectivelyEquippedItem(true);
        ReticleManager.SetReticle(IsAimingItem && item == ItemType.Railgun ? ReticleType.Railgun : ReticleType.None);
    }
}
