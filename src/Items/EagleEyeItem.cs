using System.Collections;
using BepInEx.Configuration;
using SBGArsenal.Core;
using UnityEngine;

namespace SBGArsenal.Items;

/// <summary>
/// The sniper: a rifle that shoots where you are looking, reaches `Range` metres, and throws what
/// it hits back down the range. The shot is traced from the barrel end of the borrowed elephant-gun
/// model towards the point the scope is looking at, with the game's own shot sound and hit and miss
/// effects.
/// </summary>
public class EagleEyeItem : ArsenalItem
{
    private readonly ConfigEntry<bool> _enabled;
    private readonly ConfigEntry<float> _spawnWeight;
    private readonly ConfigEntry<int> _maxUses;
    private readonly ConfigEntry<float> _range;
    private readonly ConfigEntry<float> _chamberTime;
    private readonly ConfigEntry<float> _knockbackSpeed;
    private readonly ConfigEntry<float> _minFov;
    private readonly ConfigEntry<float> _maxFov;
    private readonly ConfigEntry<float> _zoomStep;
    private readonly ConfigEntry<float> _zoomInTime;
    private readonly ConfigEntry<bool> _rememberZoom;
    private readonly ConfigEntry<bool> _scopedOnly;
    private readonly ConfigEntry<float> _hipFireInaccuracy;
    private readonly ConfigEntry<float> _scopeSensitivity;

    public EagleEyeItem()
    {
        _enabled = ArsenalConfig.Bind("Eagle Eye", "Enabled", true, "Add the Eagle Eye rifle to the game.");
        _spawnWeight = ArsenalConfig.Bind("Eagle Eye", "SpawnWeight", 4f,
            "Default item-box weight, before the host's slider.");
        _maxUses = ArsenalConfig.Bind("Eagle Eye", "MaxUses", 2, "Rounds per pickup.");
        _range = ArsenalConfig.Bind("Eagle Eye", "Range", 400f, "Maximum shot distance in metres.");
        _chamberTime = ArsenalConfig.Bind("Eagle Eye", "ChamberTime", 1.6f,
            "Seconds of re-chamber after each shot.");
        _knockbackSpeed = ArsenalConfig.Bind("Eagle Eye", "KnockbackSpeed", 34f,
            "How hard a hit player is thrown.");
        _minFov = ArsenalConfig.Bind("Eagle Eye", "MinFov", 4f,
            "Field of view at maximum magnification. Smaller is more zoomed in.");
        _maxFov = ArsenalConfig.Bind("Eagle Eye", "MaxFov", 38f,
            "Field of view when the rifle is first shouldered.");
        _zoomStep = ArsenalConfig.Bind("Eagle Eye", "ZoomStep", 4f,
            "Degrees of field of view per scroll-wheel notch.");
        _zoomInTime = ArsenalConfig.Bind("Eagle Eye", "ZoomInTime", 0.1f,
            "Seconds the scope takes to reach its magnification when the rifle is shouldered, and to " +
            "follow the scroll wheel afterwards. Zero snaps the sight picture in. The shot is aimed " +
            "from the scope's own view either way, so quick-scoping is accurate whatever this is set to.");
        _rememberZoom = ArsenalConfig.Bind("Eagle Eye", "RememberZoom", true,
            "Come back up at the magnification the scope was last wound to, instead of starting wide " +
            "every time. Quick-scoping wants this on; off is the slower, more deliberate rifle.");
        _scopedOnly = ArsenalConfig.Bind("Eagle Eye", "ScopedOnly", true,
            "Only fire with the scope up. A click that beats the scope by a frame is held by the " +
            "game's input buffer and goes off as soon as the rifle is shouldered, so quick-scoping " +
            "costs nothing; turn this off to allow hip fire as well. Read once, when the item is " +
            "registered, so it applies from the next launch.");
        _hipFireInaccuracy = ArsenalConfig.Bind("Eagle Eye", "HipFireInaccuracy", 7f,
            "Maximum degrees a shot can wander when it is fired from the hip, which only happens " +
            "with ScopedOnly off. Shots taken through the scope never wander, however early they are.");
        _scopeSensitivity = ArsenalConfig.Bind("Eagle Eye", "ScopeSensitivity", 1f,
            "Aim sensitivity while scoped, at 1x magnification and as a fraction of the normal rate. " +
            "The scope divides this by the current magnification, so winding the zoom in slows the " +
            "aim with it.");
    }

    public override ItemType ItemType => ArsenalIds.Sniper;
    public override EquipmentType EquipmentType => ArsenalIds.SniperEquip;
    public override string DisplayName => "Eagle Eye";
    public override Color Tint => new(0.25f, 0.27f, 0.30f);

    public override bool Enabled => _enabled.Value;
    public override float SpawnWeight => _spawnWeight.Value;
    public override int MaxUses => _maxUses.Value;
    public override bool DealsHits => true;
    public override bool IsAimed => true;

    public override ItemNonAimingUse NonAimUse => _scopedOnly.Value
        ? ItemNonAimingUse.NeverAllow
        : ItemNonAimingUse.AllowDifferent;

    /// <summary>
    /// The scope's field of view: `MaxFov` when the rifle is first shouldered, `MinFov` at full
    /// magnification. One notch of the mouse wheel is `ZoomStep`.
    /// </summary>
    public float MinFov => _minFov.Value;
    public float MaxFov => _maxFov.Value;
    public float ZoomStep => _zoomStep.Value;
    public float ZoomInTime => _zoomInTime.Value;
    public bool RememberZoom => _rememberZoom.Value;
    public float ScopeSensitivity => _scopeSensitivity.Value;

    public override float BallSwingPower => 1f;
    public override KnockoutType KnockoutType => KnockoutType.Sniper;
    public override EliminationReason EliminationReason => EliminationReason.Sniper;

    /// <summary>
    /// The same throw at any distance along the shot, out to `Range`.
    /// </summary>
    public override Knockback Knockback => new()
    {
        MinDistance = 0f,
        MaxDistance = _range.Value,
        MinSpeed = _knockbackSpeed.Value,
        MaxSpeed = _knockbackSpeed.Value,
        MinUpwardSpeed = 6f,
    };

    // Where the bullet leaves: the elephant gun's barrel end on the right-hand equipment switcher,
    // or a point above the player when there is no switcher.
    private static Vector3 GetMuzzlePosition(PlayerInventory inventory)
    {
        var switcher = inventory.PlayerInfo.RightHandEquipmentSwitcher;
        if (switcher == null)
        {
            // With no switcher there is no barrel to read, so the shot starts 1.5 m along the
            // player's up axis.
            return inventory.transform.position + inventory.transform.up * 1.5f;
        }

        // The barrel end is a point local to the switcher, so the muzzle follows the held rifle's
        // current pose.
        return switcher.transform.TransformPoint(GameManager.ItemSettings.ElephantGunLocalBarrelEnd);
    }

    // What the scope is looking at: the nearest hit along the view ray that lies ahead of the muzzle
    // and is not the shooter, or the end of the range when there is none.
    private Vector3 ResolveAimPoint(PlayerInventory inventory, Vector3 muzzle, out Ray viewRay)
    {
        // The aim ray starts at the camera, not the muzzle, so the shot goes where the scope looks
        // and not where the barrel points.
        viewRay = GetViewRay();
        // RaycastNonAlloc does not sort its hits, so the loop below picks the nearest itself. The
        // shared buffer is overwritten by the raycast in Use, so these results must be read first.
        var hitCount = Physics.RaycastNonAlloc(viewRay.origin, viewRay.direction, PlayerGolfer.raycastHitBuffer,
            _range.Value, GameManager.LayerSettings.GunHittablesMask, QueryTriggerInteraction.Ignore);
        var nearest = float.MaxValue;
        // With no usable hit, the aim point is the full range along the view ray, 400 m ahead of
        // the camera by default.
        var resolved = viewRay.origin + viewRay.direction * _range.Value;
        for (var i = 0; i < hitCount; i++)
        {
            var hit = PlayerGolfer.raycastHitBuffer[i];
            // A hit at or behind the muzzle along the view direction is skipped. Aiming at it
            // would send the shot back towards the camera.
            if (hit.distance >= nearest || Vector3.Dot(hit.point - muzzle, viewRay.direction) <= 0f)
            {
                continue;
            }

            // Without this check the aim point could land on the shooter's own colliders.
            if (hit.collider.TryGetComponentInParent<PlayerInventory>(out var owner) && owner == inventory)
            {
                continue;
            }

            nearest = hit.distance;
            resolved = hit.point;
        }

        return resolved;
    }

    private static Ray GetViewRay()
    {
        if (CameraModuleController.CurrentModuleType == CameraModuleType.FirstPerson &&
            CameraModuleController.TryGetFirstPersonModule(out var module) && module.Viewer != null)
        {
            // The module is updated before its position and forward are read, so the ray is taken
            // from its current state.
            module.UpdateModule();
            return new Ray(module.position, module.GetCurrentForward());
        }

        // Any camera mode other than a ready first-person module aims along the main camera.
        var cameraTransform = GameManager.Camera.transform;
        return new Ray(cameraTransform.position, cameraTransform.forward);
    }

    public override EquipmentType BorrowModelFrom => EquipmentType.ElephantGun;
    public override float BorrowedModelScale => 1f;

    /// <summary>
    /// A cube body with two cylinder parts across it and a cube stock below, built from primitives.
    /// </summary>
    public override GameObject BuildHeldModel()
    {
        var root = GameObject.CreatePrimitive(PrimitiveType.Cube);
        root.transform.localScale = new Vector3(0.06f, 0.08f, 0.55f);

        PrefabBuilder.AddPart(root, PrimitiveType.Cylinder, new Vector3(0f, 0.10f, 0.9f),
            new Vector3(0.45f, 0.5f, 0.06f), Quaternion.Euler(90f, 0f, 0f));
        PrefabBuilder.AddPart(root, PrimitiveType.Cylinder, new Vector3(0f, 0.9f, 0.1f),
            new Vector3(0.4f, 0.25f, 0.06f), Quaternion.Euler(90f, 0f, 0f));
        PrefabBuilder.AddPart(root, PrimitiveType.Cube, new Vector3(0f, -0.9f, -0.45f),
            new Vector3(0.8f, 1.1f, 0.25f));

        return root;
    }

    /// <summary>A barrel with a scope above it and a stock and grip below, for the UI.</summary>
    public override Color IconPixel(float x, float y)
    {
        if (IconFactory.InRect(x, y, 0.08f, 0.46f, 0.92f, 0.56f)) return new Color(0.30f, 0.32f, 0.35f);
        if (IconFactory.InRect(x, y, 0.30f, 0.56f, 0.56f, 0.64f)) return new Color(0.50f, 0.53f, 0.56f);
        if (IconFactory.InRect(x, y, 0.10f, 0.30f, 0.30f, 0.46f)) return new Color(0.35f, 0.26f, 0.18f);
        if (IconFactory.InRect(x, y, 0.58f, 0.34f, 0.66f, 0.46f)) return new Color(0.35f, 0.26f, 0.18f);
        return Color.clear;
    }

    public override IEnumerator Use(PlayerInventory inventory)
    {
        var info = inventory.PlayerInfo;
        // A shot taken without the aim held is a hip shot.
        var shouldered = inventory.IsInFirstPersonAim || inventory.IsAimingItem;
        var muzzle = GetMuzzlePosition(inventory);
        var aimPoint = ResolveAimPoint(inventory, muzzle, out var viewRay);
        var origin = muzzle;

        // If the body faces well away from the aim point, turn it to the camera and take the muzzle
        // again from the turned body.
        var pivot = inventory.transform.position + inventory.transform.up * 1.5f;
        // The yaw difference is wrapped before it is compared. A 350° aim against a 10° body gives
        // 340, which wraps to -20 and causes no turn.
        if (BMath.Abs(FloatExtensions.WrapAngleDeg(VectorExtensions.GetYawDeg(aimPoint - pivot) -
            VectorExtensions.GetYawDeg(inventory.transform.forward))) > 45f)
        {
            info.Movement.AlignWithCameraImmediately();
            // The body has just turned, so the muzzle is read again. The aim point stays as it
            // was, since it comes from the camera.
            origin = GetMuzzlePosition(inventory);
        }

        // The shot runs from the muzzle to the point the scope is looking at. A hip shot wanders by
        // up to `HipFireInaccuracy` degrees.
        var direction = aimPoint - origin;
        // A muzzle within 1 cm of the aim point (squared length 1e-4) gives no usable direction,
        // so the shot falls back to the view ray.
        direction = direction.sqrMagnitude > 1e-4f ? direction.normalized : viewRay.direction;
        if (!shouldered && _hipFireInaccuracy.Value > 0f)
        {
            // Only shots with the aim not held wander. Shouldered shots always keep the exact
            // direction.
            direction = direction.RandomlyRotatedDeg(_hipFireInaccuracy.Value);
        }

        inventory.SetCurrentItemUse(ItemUseType.Shoot);
        // The use id is taken once per shot and passed to the knockback, so every effect of this
        // shot shares it.
        var useId = inventory.IncrementAndGetCurrentItemUseId(ItemType);

        // The game's own firearm raycast and result parsing.
        var hitCount = Physics.RaycastNonAlloc(origin, direction, PlayerGolfer.raycastHitBuffer,
            _range.Value, GameManager.LayerSettings.GunHittablesMask, QueryTriggerInteraction.Ignore);
        var raycastResult = default(RaycastHit);
        var raycastResultImpacted = default(Hittable);
        // The shared buffer now holds the hits of the raycast above, not those ResolveAimPoint read.
        var didHit = inventory.TryParseFirearmRaycastResults(PlayerGolfer.raycastHitBuffer, hitCount, null,
            ref raycastResult, ref raycastResultImpacted);

        info.PlayerAudio.PlayElephantGunShotForAllClients();

        if (!didHit)
        {
            // A miss is drawn to the full range along the shot direction.
            var missPoint = origin + direction * _range.Value;
            VfxManager.PlayElephantGunMissForAllClients(inventory, direction);
            info.PlayerAudio.PlayRegularBulletWhizzForAllClients(ItemType.IceShardLocator, null, Vector3.zero,
                missPoint);
        }
        else
        {
            // A raycast hit only counts as a strike when it found a Hittable the gun is allowed to
            // hit. Anything else gets effects only.
            var struck = raycastResultImpacted != null && inventory.CanHitWithGunshot(raycastResultImpacted, null);
            // The offset is local to the struck object, and zero when nothing hittable was struck.
            var surfaceOffset = struck
                ? raycastResultImpacted.transform.InverseTransformPoint(raycastResult.point)
                : Vector3.zero;

            // A glance off a wall or the ground still plays the hit effects for all clients.
            VfxManager.PlayElephantGunHitForAllClients(inventory,
                new VfxManager.GunShotHitVfxData(struck ? raycastResultImpacted : null, false, surfaceOffset,
                    raycastResult.point));
            info.PlayerAudio.PlayRegularBulletWhizzForAllClients(ItemType.IceShardLocator,
                struck ? raycastResultImpacted : null, surfaceOffset, raycastResult.point);

            if (struck)
            {
                // Distance is measured from the muzzle. Min and max speed are equal, so it makes
                // no difference anywhere out to Range.
                Blast.Hit(this, inventory, raycastResultImpacted, origin, useId);
            }
        }

        // The round is spent when fired; the rifle leaves the hand after the re-chamber once it is
        // out of rounds.
        inventory.DecrementUseFromSlotAt(inventory.EquippedItemIndex);
        yield return new WaitForSeconds(_chamberTime.Value);

        inventory.SetCurrentItemUse(ItemUseType.None);
        inventory.RemoveIfOutOfUses(inventory.EquippedItemIndex);
    }
}
