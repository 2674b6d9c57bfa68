/*
 * Create builds the staff's projectile once. It clones the ice shards' projectile through Jotunn's
 * PrefabManager, copies the fireball's flight values onto it, and clears its damage and side
 * effects. It then recolours the effects and the clone, adds ManaBall and registers the prefab.
 * Later calls return the cached Prefab. On failure it logs and returns null with Prefab still
 * unset, so a later call tries again.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace ManaShield.Shield
{
    // The Mana Shield's projectile: a clone of the ice shards' projectile that flies like
    // the fireball, does nothing by itself and is recoloured.
    internal static class BallPrefab
    {
        /// <summary>
        /// Name the clone is registered under, also passed to the recolouring.
        /// </summary>
        public const string PrefabName = "DS_ManaShieldBall";
        public const string ShardItem = "StaffIceShards";
        public const string ArcItem = "StaffFireball";

        public static GameObject Prefab { get; private set; }

        /// <summary>
        /// Both attacks come from the caller. The shard attack is required, while a missing
        /// fireball attack only leaves the shards' flight values in place.
        /// </summary>
        public static GameObject Create(Attack fireballAttack, Attack shardAttack)
        {
            if (Prefab != null)
            {
                return Prefab;
            }

            var source = shardAttack?.m_attackProjectile;
            if (source == null)
            {
                Log.Error($"{ShardItem} has no attack projectile; the Mana Shield's primary attack has nothing to shoot.");
                return null;
            }

            var ball = PrefabManager.Instance.CreateClonedPrefab(PrefabName, source);
            var projectile = ball != null ? ball.GetComponent<Projectile>() : null;
            if (projectile == null)
            {
                Log.Error($"'{source.name}' has no Projectile; the Mana Shield's primary attack has nothing to shoot.");
                return null;
            }

            // Logs the source's values before they are overwritten.
            Log.Info(
                $"Ball from '{source.name}': gravity {projectile.m_gravity}, drag {projectile.m_drag}, " +
                $"ttl {projectile.m_ttl}, aoe {projectile.m_aoe}, " +
                $"spawnOnHit {(projectile.m_spawnOnHit ? projectile.m_spawnOnHit.name : "none")}, " +
                $"hit effects {Names(projectile.m_hitEffects)}; " +
                $"{ShardItem} attack: vel {shardAttack.m_projectileVel}, projectiles {shardAttack.m_projectiles}, " +
                $"bursts {shardAttack.m_projectileBursts}, accuracy {shardAttack.m_projectileAccuracy}");

            // The ball flies at the fireball's gravity, drag and lifetime.
            var arc = fireballAttack?.m_attackProjectile != null ? fireballAttack.m_attackProjectile.GetComponent<Projectile>() : null;
            // Without a fireball projectile, the clone keeps the shards' gravity, drag and
            // lifetime.
            if (arc != null)
            {
                projectile.m_gravity = arc.m_gravity;
                projectile.m_drag = arc.m_drag;
                projectile.m_ttl = arc.m_ttl;
                Log.Info($"Ball flies like '{arc.name}': gravity {arc.m_gravity}, drag {arc.m_drag}, ttl {arc.m_ttl}");
            }

            // No damage or side effects of its own; its effects are recoloured.
            projectile.m_damage = new HitData.DamageTypes();
            projectile.m_aoe = 0f;
            projectile.m_hitMidFlight = false;
            projectile.m_spawnOnHit = null;
            projectile.m_spawnOnTtl = false;
            projectile.m_statusEffect = "";
            projectile.m_attackForce = 0f;
            projectile.m_healthReturn = 0f;
            projectile.m_eitrAdd = 0f;
            projectile.m_adrenaline = 0f;
            projectile.m_bounce = false;
            projectile.m_respawnItemOnHit = false;
            projectile.m_canHitWater = true;
            projectile.m_onlyStopOnTerrain = false;
            projectile.m_stayAfterHitStatic = false;
            projectile.m_stayAfterHitDynamic = false;
            projectile.m_raiseSkillAmount = 0f;
            // Each effect list is replaced by the list that Tint.RecolorEffects returns.
            projectile.m_hitEffects = Tint.RecolorEffects(projectile.m_hitEffects, false);
            projectile.m_hitWaterEffects = Tint.RecolorEffects(projectile.m_hitWaterEffects, false);
            projectile.m_spawnOnHitEffects = Tint.RecolorEffects(projectile.m_spawnOnHitEffects, false);

            // The clone itself is recoloured too.
            Tint.RecolorHierarchy(ball, "_manashield", PrefabName);

            // Added to the prefab, so every spawned copy carries it and records its origin.
            ball.AddComponent<ManaBall>();

            PrefabManager.Instance.AddPrefab(ball);
            // Cached only after registration succeeds, which is what makes later calls return
            // early.
            Prefab = ball;
            Log.Info($"Registered {PrefabName} (clone of {source.name}).");
            return ball;
        }

        /// <summary>
        /// Comma-separated effect prefab names for the log; "none" for an empty or missing list,
        /// and "null" for an empty slot.
        /// </summary>
        private static string Names(EffectList list)
        {
            var effects = list?.m_effectPrefabs;
            if (effects == null || effects.Length == 0)
            {
                return "none";
            }
            var names = new List<string>();
            foreach (var effect in effects)
            {
                names.Add(effect?.m_prefab != null ? effect.m_prefab.name : "null");
            }
            return string.Join(", ", names);
        }
    }
}
