using System.Collections.Generic;
using UnityEngine;

namespace SBGArsenal.Core
{
    /// <summary>
    /// The items' hits: a player hit is knocked out and thrown away from the hit's origin, a ball hit
    /// is struck, both harder the nearer they are, as the item's <see cref="Knockback"/> says.
    /// </summary>
    public static class Blast
    {
        /// <summary>
        /// Hits every Hittable within the radius of the centre that is not in the struck set yet,
        /// adding it there, so a set hits each target once. The user is spared unless
        /// <paramref name="hitsUser"/> is true.
        /// </summary>
        public static void Apply(ArsenalItem item, PlayerInventory inventory, Vector3 centre, float radius,
            ItemUseId useId, HashSet<Hittable> struck, bool hitsUser = false)
        {
            foreach (var target in Object.FindObjectsByType<Hittable>(FindObjectsSortMode.None))
            {
                if (!hitsUser && target.AsEntity.PlayerInfo == inventory.PlayerInfo) continue;
                if ((target.transform.position - centre).sqrMagnitude > radius * radius) continue;
                if (!struck.Add(target)) continue;

                Hit(item, inventory, target, centre, useId);
            }
        }

        /// <summary>Hits one target, its distance and direction taken from the origin.</summary>
        public static void Hit(ArsenalItem item, PlayerInventory inventory, Hittable target, Vector3 origin,
            ItemUseId useId)
        {
            var knockback = item.Knockback;
            var away = target.transform.position - origin;
            var speed = Mathf.Lerp(knockback.MinSpeed, knockback.MaxSpeed,
                Mathf.InverseLerp(knockback.MinDistance, knockback.MaxDistance, away.magnitude));
            var velocity = away.normalized * speed;
            velocity.y = Mathf.Max(velocity.y, knockback.MinUpwardSpeed);

            var entity = target.AsEntity;
            if (entity.IsPlayer)
                entity.PlayerInfo.Movement.TryKnockOut(inventory, item.KnockoutType, velocity, useId, out _);
            else if (entity.AsGolfBall != null && item.CanUsageAffectBalls)
                target.HitWithItem(inventory, item.ItemType, useId, velocity * item.BallSwingPower);
        }
    }
}
