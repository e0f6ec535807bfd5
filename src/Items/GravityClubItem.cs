using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using SBGArsenal.Core;
using UnityEngine;

namespace SBGArsenal.Items;

/// <summary>
/// A heavy club. The wind-up drives the game's charged-swing animation; on release the head slams the
/// ground a little in front of the player, and the blast throws everything within `Radius` away with
/// a shockwave, smoke, the landmine's screen shake and its explosion sound.
/// </summary>
public class GravityClubItem : ArsenalItem
{
    // Time between the swing being released and the head reaching the ground.
    private const float ContactDelay = 0.18f;
    private const float ElectromagnetShieldRadius = 3f;

    private readonly ConfigEntry<bool> _enabled;
    private readonly ConfigEntry<float> _spawnWeight;
    private readonly ConfigEntry<int> _maxUses;
    private readonly ConfigEntry<float> _radius;
    private readonly ConfigEntry<float> _windUp;
    private readonly ConfigEntry<float> _launchSpeed;
    private readonly ConfigEntry<float> _upwardSpeed;

    public GravityClubItem()
    {
        _enabled = ArsenalConfig.Bind("Gravity Club", "Enabled", true, "Add the gravity club to the game.");
        _spawnWeight = ArsenalConfig.Bind("Gravity Club", "SpawnWeight", 5f,
            "Default item-box weight, before the host's slider.");
        _maxUses = ArsenalConfig.Bind("Gravity Club", "MaxUses", 2, "Slams per pickup.");
        _radius = ArsenalConfig.Bind("Gravity Club", "Radius", 7f, "Blast radius of the slam.");
        _windUp = ArsenalConfig.Bind("Gravity Club", "WindUp", 0.55f,
            "Seconds of wind-up before the club comes down.");
        _launchSpeed = ArsenalConfig.Bind("Gravity Club", "LaunchSpeed", 32f,
            "Outward speed at the centre of the slam.");
        _upwardSpeed = ArsenalConfig.Bind("Gravity Club", "UpwardSpeed", 14f,
            "Minimum upward speed given to anything hit.");
    }

    public override ItemType ItemType => ArsenalIds.Hammer;
    public override EquipmentType EquipmentType => ArsenalIds.HammerEquip;
    public override string DisplayName => "Gravity Club";
    public override Color Tint => new(0.16f, 0.16f, 0.19f);

    public override bool Enabled => _enabled.Value;
    public override float SpawnWeight => _spawnWeight.Value;
    public override int MaxUses => _maxUses.Value;
    public override bool DealsHits => true;
    public override bool IsExplosive => true;
    public override KnockoutType KnockoutType => KnockoutType.Hammer;
    public override EliminationReason EliminationReason => EliminationReason.Hammer;
    public override float BallSwingPower => 1f;

    public override Knockback Knockback => new()
    {
        // Strongest right at the head, weaker towards the edge of the blast. Distances are measured
        // from the impact point, which is out in front of the body.
        MinDistance = 1f,
        MaxDistance = _radius.Value,
        MinSpeed = _launchSpeed.Value,
        MaxSpeed = _launchSpeed.Value * 0.35f,
        MinUpwardSpeed = _upwardSpeed.Value,
    };

    public override IEnumerator Use(PlayerInventory inventory)
    {
        var info = inventory.PlayerInfo;
        var animator = info.AnimatorIo;

        // The use stays Special through the wind-up and becomes Swing only when the club comes
        // down.
        inventory.SetCurrentItemUse(ItemUseType.Special);

        // The charge animation plays where the body is facing, so make sure the camera and the body
        // agree before it does.
        if (BMath.Abs(FloatExtensions.WrapAngleDeg(VectorExtensions.GetYawDeg(GameManager.Camera.transform.forward) -
            info.Movement.Yaw)) > 45f)
        {
            info.Movement.AlignWithCameraImmediately();
        }

        animator.SetIsChargingSwing(true);
        // A WindUp of zero or less skips the loop entirely, and the charge is then set to full
        // straight away below.
        for (var elapsed = 0f; elapsed < _windUp.Value; elapsed += Time.deltaTime)
        {
            animator.SetSwingCharge(Mathf.Clamp01(elapsed / _windUp.Value));
            yield return null;
        }

        // The loop stops before elapsed reaches WindUp, so the last charge it set can be short of
        // full. This makes it exactly 1.
        animator.SetSwingCharge(1f);
        animator.SetIsChargingSwing(false);
        inventory.SetCurrentItemUse(ItemUseType.Swing);
        animator.SetIsSwinging(true);

        yield return new WaitForSeconds(ContactDelay);

        // The slam lands where the head is at contact, a little out in front of the body.
        var forward = inventory.transform.forward.Horizontalized().normalized;
        // Knockback distances start from this point, 1.6 m ahead and 0.2 m up, not from the
        // player.
        var impact = inventory.transform.position + forward * 1.6f + Vector3.up * 0.2f;

        // The use id is drawn at contact rather than at the start of the wind-up.
        var useId = inventory.IncrementAndGetCurrentItemUseId(ItemType);
        // Every slam passes a new, empty set, so nothing from an earlier slam carries into this
        // one.
        Blast.Apply(this, inventory, impact, _radius.Value, useId, new HashSet<Hittable>());
        PlayShockwave(impact);

        inventory.DecrementUseFromSlotAt(inventory.EquippedItemIndex);
        // The swing pose is held for 0.35 s after the slam before the club can leave the hand.
        yield return new WaitForSeconds(0.35f);

        animator.SetIsSwinging(false);
        inventory.SetCurrentItemUse(ItemUseType.None);
        inventory.RemoveIfOutOfUses(inventory.EquippedItemIndex);
    }

    // A shockwave ring scaled to the blast, over an explosion flash, smoke and flame, with the
    // landmine's screen shake and explosion sound.
    private void PlayShockwave(Vector3 impact)
    {
        // The ring is scaled against a 3 m base. The default 7 m radius draws it at 7 / 3 ≈ 2.33
        // times its size.
        var size = _radius.Value / ElectromagnetShieldRadius;
        Effects.PlayForAllClients(VfxType.PushBall, impact, Quaternion.identity, Vector3.one * size);
        Effects.PlayForAllClients(VfxType.Explosion1, impact);
        Effects.PlayForAllClients(VfxType.ExplosionSmoke, impact);
        Effects.PlayForAllClients(VfxType.BlackSmokeBuilding, impact);
        Effects.PlayForAllClients(VfxType.Flame, impact);

        var cameraSettings = GameManager.CameraGameplaySettings;
        // Without camera or audio settings the shake or sound is skipped, and the visual effects
        // still play.
        if (cameraSettings != null)
        {
            CameraModuleController.Shake(cameraSettings.LandmineExplosionScreenshakeSettings, impact);
        }

        var audio = GameManager.AudioSettings;
        if (audio != null)
        {
            FMODUnity.RuntimeManager.PlayOneShot(audio.LandmineExplosionEvent, impact);
        }
    }

    // Borrows another equipment's model, scaled up, with a wide head of cube parts on a cylinder
    // shaft.
    public override EquipmentType BorrowModelFrom => EquipmentType.Violin;
    public override float BorrowedModelScale => 2f;

    public override GameObject BuildHeldModel()
    {
        var root = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        root.transform.localScale = new Vector3(0.035f, 0.3f, 0.035f);

        PrefabBuilder.AddPart(root, PrimitiveType.Cube, new Vector3(0f, 1.05f, 0f), new Vector3(5.5f, 0.45f, 3.5f));
        PrefabBuilder.AddPart(root, PrimitiveType.Cube, new Vector3(0f, 1.05f, 0.9f), new Vector3(3.5f, 0.35f, 1.2f));

        return root;
    }

    public override Color IconPixel(float x, float y)
    {
        if (IconFactory.InRect(x, y, 0.16f, 0.62f, 0.84f, 0.66f)) return new Color(0.30f, 0.30f, 0.34f);
        if (IconFactory.InRect(x, y, 0.16f, 0.62f, 0.84f, 0.88f)) return new Color(0.50f, 0.50f, 0.56f);
        if (IconFactory.InRect(x, y, 0.46f, 0.10f, 0.54f, 0.64f)) return new Color(0.34f, 0.34f, 0.38f);
        return Color.clear;
    }
}
