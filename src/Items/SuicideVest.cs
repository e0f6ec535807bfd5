using BepInEx.Configuration;
using FMODUnity;
using Mirror;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using SBGArsenal.Core;
using Effects = SBGArsenal.Core.Effects;

namespace SBGArsenal.Items
{
    /// <summary>
    /// A one-use vest. Using it arms a fuse on the wearer; when the fuse burns out - or when the
    /// wearer is knocked out and the dead-man switch is on - it explodes, throwing everything in the
    /// radius outward and launching the wearer with it.
    /// </summary>
    public class SuicideVestItem : ArsenalItem
    {
        readonly ConfigEntry<bool> _enabled;
        readonly ConfigEntry<float> _spawnWeight;
        readonly ConfigEntry<float> _fuseSeconds;
        readonly ConfigEntry<bool> _deadMansSwitch;
        readonly ConfigEntry<float> _radius;
        readonly ConfigEntry<float> _launchSpeed;
        readonly ConfigEntry<bool> _speedBoost;
        readonly ConfigEntry<float> _speedBoostDuration;

        public SuicideVestItem()
        {
            _enabled = ArsenalConfig.Bind("Suicide Vest", "Enabled", true,
                "Add the suicide vest to the game.");
            _spawnWeight = ArsenalConfig.Bind("Suicide Vest", "SpawnWeight", 4f,
                "Default item-box weight, before the host's slider.");
            _fuseSeconds = ArsenalConfig.Bind("Suicide Vest", "FuseSeconds", 3.0f,
                "Seconds between arming and the explosion. Set to 0 for no fuse, so the vest only goes off on the dead-man switch.");
            _deadMansSwitch = ArsenalConfig.Bind("Suicide Vest", "DeadMansSwitch", true,
                "Also detonate if the wearer is knocked out while the vest is armed.");
            _radius = ArsenalConfig.Bind("Suicide Vest", "Radius", 11f, "Explosion radius.");
            _launchSpeed = ArsenalConfig.Bind("Suicide Vest", "LaunchSpeed", 30f,
                "Outward speed at the centre of the blast.");
            _speedBoost = ArsenalConfig.Bind("Suicide Vest", "SpeedBoostOnArm", true,
                "Arming the vest gives the same speed boost as drinking a coffee, so the wearer can reach someone before it goes off.");
            _speedBoostDuration = ArsenalConfig.Bind("Suicide Vest", "SpeedBoostDuration", 0f,
                "Seconds of speed boost. 0 matches the fuse length, so the boost lasts exactly as long as the wearer does.");
        }

        public override ItemType ItemType => ArsenalIds.Vest;
        public override EquipmentType EquipmentType => ArsenalIds.VestEquip;
        public override string DisplayName => "Suicide Vest";
        public override Color Tint => new(0.75f, 0.15f, 0.12f);

        public override bool Enabled => _enabled.Value;
        public override float SpawnWeight => _spawnWeight.Value;
        public override int MaxUses => 1;

        public override bool DealsHits => true;
        public override bool IsExplosive => true;
        public override KnockoutType KnockoutType => KnockoutType.Explosion;
        public override EliminationReason EliminationReason => EliminationReason.Explosion;
        public override float BallSwingPower => 1f;

        /// <summary>Seconds from arming to detonation; 0 means no fuse at all.</summary>
        public float FuseSeconds => _fuseSeconds.Value;

        public bool SpeedBoostOnArm => _speedBoost.Value;

        /// <summary>
        /// An explicit duration wins; 0 falls back to the fuse length, and with no fuse either, to
        /// the game's coffee duration. With the defaults (0 and 3) the boost lasts 3 seconds.
        /// </summary>
        public float SpeedBoostDuration =>
            _speedBoostDuration.Value > 0f ? _speedBoostDuration.Value
            : _fuseSeconds.Value > 0f ? _fuseSeconds.Value
            : GameManager.ItemSettings.CoffeeEffectDuration;

        public bool DeadMansSwitch => _deadMansSwitch.Value;
        public float Radius => _radius.Value;

        /// <summary>
        /// Built anew on each read, so config edits apply to the next blast. MaxDistance follows
        /// Radius, and with LaunchSpeed 30, MinSpeed is 30 and MaxSpeed 9.
        /// </summary>
        public override Knockback Knockback => new()
        {
            MinDistance = 1f,
            MaxDistance = _radius.Value,
            MinSpeed = _launchSpeed.Value,
            MaxSpeed = _launchSpeed.Value * 0.3f,
            MinUpwardSpeed = 9f,
        };

        /// <summary>
        /// Arms first, then holds the throw-start use state for 0.3 seconds before returning the
        /// inventory to no use.
        /// </summary>
        public override IEnumerator Use(PlayerInventory inventory)
        {
            VestFuse.Arm(this, inventory);

            inventory.SetCurrentItemUse(ItemUseType.UseThrowStart);
            yield return new WaitForSeconds(0.3f);
            inventory.SetCurrentItemUse(ItemUseType.None);
        }

        /// <summary>
        /// The blast itself, run once. Called by <see cref="VestFuse"/>, which owns the state.
        /// </summary>
        public void Detonate(PlayerInventory inventory)
        {
            // A fresh use id for every blast.
            ItemUseId useId = inventory.IncrementAndGetCurrentItemUseId(ItemType);
            // Raised 0.9 above the wearer's transform position, which sits at the feet.
            Vector3 centre = inventory.transform.position + Vector3.up * 0.9f;

            // A new set per blast, so no hittable is passed over as already hit by an earlier one.
            Blast.Apply(this, inventory, centre, _radius.Value, useId, new HashSet<Hittable>(), true);

            Effects.PlayForAllClients(VfxType.LandmineExplosion, centre, null, Vector3.zero);
            Effects.PlayForAllClients(VfxType.Launch,
                inventory.transform.position, null, Vector3.zero);

            // Plays through FMOD on this machine only, unlike the two effects above, which are
            // sent to every client.
            RuntimeManager.PlayOneShot(
                GameManager.AudioSettings.LandmineExplosionEvent, centre);
        }

        /// <summary>
        /// A small block with a glowing red band around it and a fuse standing out of the top.
        /// </summary>
        public override GameObject BuildHeldModel()
        {
            var model = GameObject.CreatePrimitive(PrimitiveType.Cube);
            model.transform.localScale = new Vector3(0.07f, 0.1f, 0.05f);

            var stripe = PrefabBuilder.AddPart(model, PrimitiveType.Cylinder,
                new Vector3(0f, 0.62f, 0f), new Vector3(0.5f, 0.15f, 0.7f));
            PrefabBuilder.Paint(stripe, new Color(0.9f, 0.1f, 0.08f), 1.5f);

            PrefabBuilder.AddPart(model, PrimitiveType.Cylinder,
                new Vector3(0.3f, 1.2f, 0f), new Vector3(0.08f, 0.8f, 0.1f));

            return model;
        }

        /// <summary>
        /// Icon colour at (x, y); a point in neither rectangle is transparent.
        /// </summary>
        public override Color IconPixel(float x, float y)
        {
            if (IconFactory.InRect(x, y, 0.30f, 0.36f, 0.46f, 0.62f) ||
                IconFactory.InRect(x, y, 0.54f, 0.36f, 0.70f, 0.62f))
                return new Color(0.95f, 0.8f, 0.2f);

            if (IconFactory.InRect(x, y, 0.26f, 0.16f, 0.74f, 0.82f))
                return Tint;

            return Color.clear;
        }
    }

    /// <summary>
    /// Counts down an armed vest's fuse, beeping faster as it runs out, and detonates the vest when
    /// it does. Only one fuse is active at a time.
    /// </summary>
    public class VestFuse : MonoBehaviour
    {
        /// <summary>
        /// Static, so at most one fuse is tracked in the whole process, whoever wears it.
        /// </summary>
        static VestFuse _active;

        SuicideVestItem _item;
        PlayerInventory _inventory;
        float _remaining;
        float _nextBeep;
        bool _spent;

        /// <summary>
        /// False as soon as a fuse has detonated, even before the component is destroyed.
        /// </summary>
        public static bool IsArmed => _active != null && !_active._spent;

        public static void Arm(SuicideVestItem item, PlayerInventory inventory)
        {
            // Never two fuses at once: a second one would mean a second explosion.
            if (_active != null)
                Destroy(_active);

            var fuse = inventory.gameObject.AddComponent<VestFuse>();
            fuse._item = item;
            fuse._inventory = inventory;
            // No fuse becomes infinity. Subtracting frame times leaves it infinite, so only
            // OnWearerKnockedOut can set it off.
            fuse._remaining = item.FuseSeconds > 0f ? item.FuseSeconds : float.PositiveInfinity;
            // Destroy above takes effect at the end of the frame, so the old fuse's OnDestroy runs
            // after this assignment, sees it is no longer active and leaves it.
            _active = fuse;

            // Sends the raw fuse length, 0 when there is none.
            Net.BroadcastVestArmed(inventory.PlayerInfo.netId, item.FuseSeconds, armed: true);

            if (item.SpeedBoostOnArm)
                inventory.PlayerInfo.Movement.AddSpeedBoost(item.SpeedBoostDuration);
        }

        /// <summary>
        /// Called when the wearer is knocked out: detonates the armed vest straight away if its
        /// dead-man switch is on.
        /// </summary>
        public static void OnWearerKnockedOut()
        {
            // Spent fuses are skipped, so a knockout reported while a detonation is under way
            // cannot set off a second one.
            if (_active == null || _active._spent) return;

            if (!_active._item.DeadMansSwitch) return;

            _active.Detonate();
        }

        void Update()
        {
            if (_spent) return;

            // The wearer is gone, so the fuse is dropped without exploding.
            if (_inventory == null || _inventory.PlayerInfo == null)
            {
                Destroy(this);
                return;
            }

            _remaining -= Time.deltaTime;

            if (_remaining <= 0f)
            {
                Detonate();
                return;
            }

            // A fuse that never runs out has nothing to count down to, so nothing beeps either.
            if (!float.IsPositiveInfinity(_remaining))
            {
                _nextBeep -= Time.deltaTime;
                if (_nextBeep <= 0f)
                {
                    RuntimeManager.PlayOneShot(
                        GameManager.AudioSettings.LandmineArmedBeepEvent, transform.position);

                    // Speeds up as it runs out, landmine-style.
                    _nextBeep = Mathf.Max(0.08f, _remaining * 0.35f);
                }
            }
        }

        void Detonate()
        {
            // Set before the blast, so anything the blast leads into that calls back here sees the
            // fuse spent.
            _spent = true;
            // The vest is consumed, the disarm sent and the component removed even if the blast
            // throws.
            try
            {
                _item.Detonate(_inventory);
            }
            finally
            {
                // One use, so the vest goes with it.
                int slot = FindVestSlot();
                // -1 when no slot holds the vest any more, and nothing is taken then.
                if (slot >= 0)
                {
                    _inventory.DecrementUseFromSlotAt(slot);
                    // MaxUses is 1, so one decrement empties the slot and this removes it.
                    _inventory.RemoveIfOutOfUses(slot, true);
                }

                Net.BroadcastVestArmed(_inventory.PlayerInfo.netId, 0f, armed: false);

                // Cleared only if no newer fuse has replaced this one.
                if (_active == this) _active = null;
                Destroy(this);
            }
        }

        int FindVestSlot()
        {
            // First slot holding a vest, or -1 if none.
            for (int i = 0; i < _inventory.slots.Count; i++)
                if (_inventory.GetEffectiveSlot(i).itemType == ArsenalIds.Vest)
                    return i;

            return -1;
        }

        void OnDestroy()
        {
            // Also runs when the fuse is replaced in Arm, dropped in Update, or destroyed with the
            // player object.
            if (_active == this) _active = null;
        }
    }

    /// <summary>
    /// Makes an armed wearer's renderers flash red, faster and faster as the fuse runs out, and puts
    /// the fuse rig on their head. Removing it restores the original materials and the rig.
    /// </summary>
    public class VestGlow : MonoBehaviour
    {
        static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");

        Renderer[] _renderers;
        Material[][] _originals;
        Material[][] _instances;
        VestRig _rig;
        float _fuse;
        float _elapsed;

        /// <summary>
        /// Replaces any glow already on the wearer, restarting the flash from its slow end.
        /// </summary>
        public static void Attach(PlayerInfo wearer, float fuseSeconds)
        {
            if (wearer == null) return;
            var old = wearer.GetComponent<VestGlow>();
            if (old != null) DestroyImmediate(old);

            // Awake runs inside AddComponent, before _fuse and _rig are set below, so it must not
            // read them. Update first runs after both are set.
            var glow = wearer.gameObject.AddComponent<VestGlow>();
            // With no fuse the flash speeds up over 8 seconds and then stays at its fastest.
            glow._fuse = fuseSeconds > 0f ? fuseSeconds : 8f;

            glow._rig = VestRig.Attach(wearer);
        }

        public static void Detach(PlayerInfo wearer)
        {
            if (wearer == null) return;

            var glow = wearer.GetComponent<VestGlow>();
            if (glow != null) Destroy(glow);
        }

        void Awake()
        {
            // Includes inactive children, so parts shown later also glow and are restored.
            _renderers = GetComponentsInChildren<Renderer>(true);
            _originals = new Material[_renderers.Length][];
            _instances = new Material[_renderers.Length][];

            for (int i = 0; i < _renderers.Length; i++)
            {
                if (_renderers[i] == null) continue;

                // Kept so OnDestroy can put the shared materials back.
                _originals[i] = _renderers[i].sharedMaterials;

                // Instanced per renderer rather than written into the shared material, so lighting
                // up one wearer does not light up every other player using the same material.
                var instances = new Material[_originals[i].Length];
                for (int m = 0; m < instances.Length; m++)
                {
                    instances[m] = new Material(_originals[i][m]);
                    instances[m].EnableKeyword("_EMISSION");
                }

                _instances[i] = instances;
                _renderers[i].materials = instances;
            }

            // Local only, so every machine that attaches the glow plays its own.
            VfxManager.PlayPooledVfxLocalOnly(VfxType.LandmineArmed, transform.position,
                Quaternion.identity, default, 0, false, 0, null);
        }

        void Update()
        {
            _elapsed += Time.deltaTime;

            // Goes from a slow flash to a rapid one as the fuse runs out - the same rate the spark
            // on the head uses, so the two read as one thing.
            float remaining = Mathf.Max(0f, _fuse - _elapsed);
            // Rate goes from 0.5 with the whole fuse left to 8 at the end. At 0.5 the ping-pong
            // advances 1 per second, giving a full bright-dark cycle every 2 seconds. At 8 that
            // cycle takes 0.125 seconds.
            float rate = Mathf.Lerp(8f, 0.5f, Mathf.Clamp01(remaining / Mathf.Max(0.01f, _fuse)));
            float strength = Mathf.PingPong(_elapsed * rate * 2f, 1f);

            if (_rig != null) _rig.SetWarningLight(strength);

            // Peaks at 2.5 times the base red at full strength.
            var colour = new Color(1f, 0.1f, 0.05f) * strength * 2.5f;
            foreach (var set in _instances)
            {
                if (set == null) continue;
                foreach (var mat in set)
                    if (mat != null && mat.HasProperty(EmissionColor))
                        mat.SetColor(EmissionColor, colour);
            }
        }

        void OnDestroy()
        {
            // The rig sits under the head bone rather than on this component, so it is destroyed
            // separately.
            if (_rig != null) Destroy(_rig.gameObject);

            for (int i = 0; i < _renderers.Length; i++)
            {
                // The copies made in Awake are this glow's own, so they go with it.
                if (_instances[i] != null) foreach (var mat in _instances[i]) Destroy(mat);
                if (_renderers[i] == null || _originals[i] == null) continue;
                // Restores the shared materials recorded in Awake.
                _renderers[i].sharedMaterials = _originals[i];
            }
        }
    }
}
