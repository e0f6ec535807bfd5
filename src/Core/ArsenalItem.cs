using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace SBGArsenal.Core
{
    /// <summary>
    /// An item a player can hold or use.
    ///
    /// <para>
    /// Everything about an item that is the same from one to the next lives here: the <see cref="ItemData"/>
    /// it hands back for an item box, its equipment, and its icon. A subclass only has to say which
    /// type it is, what it is called, and what it does - the rest is built from those and cached.
    /// </para>
    /// </summary>
    public abstract class ArsenalItem
    {
        /// <summary>
        /// Each cache is filled on first read and kept for the item's lifetime.
        /// </summary>
        ItemData _itemData;
        Sprite _icon;
        EquipmentSettings _equipmentSettings;
        Equipment _prefab;

        public abstract ItemType ItemType { get; }
        public abstract EquipmentType EquipmentType { get; }
        public abstract string DisplayName { get; }
        public abstract Color Tint { get; }

        public abstract bool Enabled { get; }
        public abstract float SpawnWeight { get; }
        public abstract int MaxUses { get; }

        /// <summary>
        /// Whatever the item does when used.
        /// </summary>
        public abstract IEnumerator Use(PlayerInventory inventory);

        public virtual bool IsExplosive => false;

        public virtual bool CanUsageAffectBalls => true;

        public virtual bool HitTransfersToGolfCartPassengers => false;

        public virtual ItemNonAimingUse NonAimUse => ItemNonAimingUse.Throw;

        public virtual EliminationReason EliminationReason => EliminationReason.Explosion;

        /// <summary>
        /// Whether the item deals hits at all.
        /// </summary>
        public virtual bool DealsHits => false;

        /// <summary>
        /// How a player hit by this item is knocked out.
        /// </summary>
        public virtual KnockoutType KnockoutType => KnockoutType.Explosion;

        /// <summary>
        /// The strength of a hit on a ball.
        /// </summary>
        public virtual float BallSwingPower => 1f;

        /// <summary>
        /// How far out and how fast the item's hits throw their targets.
        /// </summary>
        public virtual Knockback Knockback => new()
        {
            MinDistance = 1f,
            MaxDistance = 8f,
            MinSpeed = 25f,
            MaxSpeed = 8f,
            MinUpwardSpeed = 5f,
        };

        public virtual bool IsAimed => false;

        /// <summary>
        /// The equipment whose model this item borrows as its held model. <c>None</c> builds the
        /// model from <see cref="BuildHeldModel"/> instead, which is also the fallback when the
        /// borrowed prefab cannot be found.
        /// </summary>
        public virtual EquipmentType BorrowModelFrom => EquipmentType.None;

        /// <summary>
        /// Scale applied on top of the borrowed prefab's own.
        /// </summary>
        public virtual float BorrowedModelScale => 1f;

        /// <summary>
        /// Whether to repaint the borrowed prefab with <see cref="Tint"/>.
        /// </summary>
        public virtual bool RetintBorrowedModel => true;

        /// <summary>
        /// Emission given to the borrowed prefab's renderers.
        /// </summary>
        public virtual float BorrowedModelEmission => 0f;

        /// <summary>
        /// The item's model while held, built from primitives so it needs no asset bundle.
        /// </summary>
        public virtual GameObject BuildHeldModel()
        {
            var model = GameObject.CreatePrimitive(PrimitiveType.Cube);
            model.transform.localScale = Vector3.one * 0.12f;
            return model;
        }

        /// <summary>
        /// The icon, by default a disc of <see cref="Tint"/>.
        /// </summary>
        public virtual Color IconPixel(float x, float y) =>
            IconFactory.DiscPixel(x, y, Tint);

        /// <summary>
        /// Built once, so later changes to the values read here are not picked up. Enabled and
        /// SpawnWeight are not stored in it and stay live.
        /// </summary>
        public ItemData ItemData
        {
            get
            {
                if (_itemData != null) return _itemData;

                _itemData = new ItemData();
                // Set through backing fields by reflection, all before Initialize runs.
                Reflect.SetBackingField(_itemData, nameof(ItemData.Type), ItemType);
                // Reading Icon here builds the sprite if it is not cached yet.
                Reflect.SetBackingField(_itemData, nameof(ItemData.Icon), Icon);
                Reflect.SetBackingField(_itemData, nameof(ItemData.MaxUses), MaxUses);
                Reflect.SetBackingField(_itemData, nameof(ItemData.IsExplosive), IsExplosive);
                Reflect.SetBackingField(_itemData, nameof(ItemData.NonAimUse), NonAimUse);
                Reflect.SetBackingField(_itemData, nameof(ItemData.CanUsageAffectBalls), CanUsageAffectBalls);
                Reflect.SetBackingField(_itemData, nameof(ItemData.HitTransfersToGolfCartPassengers),
                    HitTransfersToGolfCartPassengers);

                _itemData.Initialize();
                // The display name is registered only on this first build.
                Localization.Register(ItemType, DisplayName);
                return _itemData;
            }
        }

        /// <summary>
        /// Rebuilt if the cached sprite has been destroyed, since Unity's null check treats a
        /// destroyed object as null.
        /// </summary>
        public Sprite Icon => _icon != null ? _icon : (_icon = IconFactory.Build(this));

        /// <summary>
        /// The equipment's worth of this item: its held model, registered under
        /// <see cref="EquipmentType"/>.
        /// </summary>
        public EquipmentSettings EquipmentSettings
        {
            get
            {
                if (_equipmentSettings != null) return _equipmentSettings;

                // A null from Borrow means the model is built from BuildHeldModel instead and
                // painted with Tint at 0.3 emission.
                var model = PrefabBuilder.Borrow(BorrowModelFrom, BorrowedModelScale,
                    RetintBorrowedModel ? Tint : null, BorrowedModelEmission);
                if (model == null)
                {
                    model = BuildHeldModel();
                    PrefabBuilder.Paint(model, Tint, 0.3f);
                }
                model.name = $"Arsenal_{DisplayName}_Equipment";
                // Colliders are stripped from the held model at once, so that a clone made in
                // this same frame has none either.
                foreach (var collider in model.GetComponentsInChildren<Collider>())
                    Object.DestroyImmediate(collider);

                // A borrowed prefab may already carry an Equipment, which is reused rather than
                // doubled.
                _prefab = model.GetComponent<Equipment>();
                if (_prefab == null) _prefab = model.AddComponent<Equipment>();
                Reflect.SetBackingField(_prefab, nameof(Equipment.Type), EquipmentType);
                Reflect.SetBackingField(_prefab, nameof(Equipment.HasCosmetics), false);

                // Inactive so the template never runs itself, and kept across scene loads.
                model.SetActive(false);
                Object.DontDestroyOnLoad(model);

                _equipmentSettings = new EquipmentSettings();
                Reflect.SetBackingField(_equipmentSettings, nameof(EquipmentSettings.Type), EquipmentType);
                Reflect.SetBackingField(_equipmentSettings, nameof(EquipmentSettings.Prefab), _prefab);

                return _equipmentSettings;
            }
        }

        /// <summary>
        /// An inactive copy of <see cref="EquipmentSettings"/>'s prefab.
        /// </summary>
        public Equipment CloneEquipment()
        {
            // Build it on demand if the settings were never asked for.
            if (_prefab == null) _ = EquipmentSettings;

            // The caller owns the copy; it stays inactive and survives scene loads until
            // destroyed.
            var copy = Object.Instantiate(_prefab);
            copy.gameObject.SetActive(false);
            Object.DontDestroyOnLoad(copy.gameObject);
            return copy;
        }
    }
}
