/*
 * Builds the bubble prefab once the game's prefabs are available, by cloning the shield generator
 * through Jotunn's PrefabManager, stripping it down to its dome and registering it. Register only
 * hooks the event, and Create unhooks itself before doing any work. If the clone or its
 * ShieldGenerator with a dome is missing, it logs an error and leaves Prefab null instead of
 * throwing. Strip also keeps the recoloured start effects in StartEffects for the bubble to play.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace ManaShield.Shield
{
    // Clones the vanilla shield generator rather than building one from scratch,
    // so the dome, the ZNetView and the generator logic come along. The building
    // parts are removed, everything outside the dome is hidden and silenced, and
    // ManaShieldBubble is added.
    internal static class BubblePrefab
    {
        // The generator's start effects, recoloured once and shared by every bubble.
        public static EffectList StartEffects { get; private set; } = new EffectList();

        public const string PrefabName = "DS_ManaShieldBubble";
        /// <summary>
        /// Stays null until Create succeeds.
        /// </summary>
        public static GameObject Prefab { get; private set; }

        public const string BasePrefab = "piece_shieldgenerator";

        public static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        private static void Create()
        {
            // Unhooking first means the clone is attempted only once, even when this attempt
            // fails.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            try
            {
                var pm = PrefabManager.Instance;
                GameObject clone = pm.CreateClonedPrefab(PrefabName, BasePrefab);
                if (clone == null) { Log.Error("Could not clone " + BasePrefab + "; the Mana Shield can't raise a bubble."); return; }
                var gen = clone.GetComponent<ShieldGenerator>();
                if (gen == null || gen.m_shieldDome == null)
                {
                    Log.Error(BasePrefab + " has no ShieldGenerator with a dome; the Mana Shield can't raise a bubble.");
                    return;
                }
                Log.Info($"{BasePrefab} ShieldGenerator: fuelPerDamage {gen.m_fuelPerDamage}, maxFuel {gen.m_maxFuel}, " +
                    $"radius {gen.m_minShieldRadius}-{gen.m_maxShieldRadius}, startStopSpeed {gen.m_startStopSpeed}, " +
                    $"offWhenNoFuel {gen.m_offWhenNoFuel}, attack {gen.m_enableAttack}, " +
                    $"dome '{gen.m_shieldDome.name}' at {gen.m_shieldDome.transform.localPosition}");

                // The clone is stripped before AddPrefab, so the registered prefab never carries
                // the building parts.
                Strip(clone, gen);

                Prefab = clone;
                pm.AddPrefab(clone);
                Log.Info("Registered " + PrefabName + " (clone of " + BasePrefab + ").");
            }
            catch (System.Exception e) { Log.Error("Creating the Mana Shield bubble failed: " + e); }
        }

        private static void Strip(GameObject clone, ShieldGenerator gen)
        {
            var dome = gen.m_shieldDome.transform;

            // Not persistent.
            var nview = clone.GetComponent<ZNetView>();
            if (nview != null) nview.m_persistent = false;
            // The bubble is no building piece: Piece, WearNTear and rigidbodies go.
            foreach (var p in clone.GetComponentsInChildren<Piece>(true)) Object.DestroyImmediate(p);
            foreach (var w in clone.GetComponentsInChildren<WearNTear>(true)) Object.DestroyImmediate(w);
            foreach (var rb in clone.GetComponentsInChildren<Rigidbody>(true)) Object.DestroyImmediate(rb);

            // Colliders off, children included; renderers, particles and lights outside the dome off.
            foreach (var col in clone.GetComponentsInChildren<Collider>(true)) col.enabled = false;
            // kept collects the names of the renderers kept under the dome, for the log line at
            // the end.
            var kept = new List<string>();
            foreach (var r in clone.GetComponentsInChildren<Renderer>(true))
            {
                // IsChildOf is also true for the dome transform itself, so the dome's own renderer
                // is kept.
                if (r.transform.IsChildOf(dome)) { kept.Add(r.name); continue; }
                r.enabled = false;
            }
            foreach (var ps in clone.GetComponentsInChildren<ParticleSystem>(true))
                if (!ps.transform.IsChildOf(dome))
                {
                    // The emission module is a handle onto the particle system, so setting enabled
                    // on this copy turns emission off on the system.
                    var emission = ps.emission;
                    emission.enabled = false;
                }
            foreach (var l in clone.GetComponentsInChildren<Light>(true))
                if (!l.transform.IsChildOf(dome)) l.enabled = false;
            // The generator's own sound effects go; those under the dome stay.
            int dead = 0;
            foreach (var zsfx in clone.GetComponentsInChildren<ZSFX>(true))
                if (!zsfx.transform.IsChildOf(dome)) { Object.DestroyImmediate(zsfx, true); dead++; }
            foreach (var src in clone.GetComponentsInChildren<AudioSource>(true))
                if (!src.transform.IsChildOf(dome)) src.enabled = false;
            Log.Debug($"{PrefabName}: removed {dead} generator sound effect(s)");
            // An empty fuel switch on its own child object.
            var holder = new GameObject("ds_ms_noswitch");
            // SetParent with false keeps the child's local transform, and the Switch added to it
            // becomes the generator's fuel switch.
            holder.transform.SetParent(clone.transform, false);
            gen.m_addFuelSwitch = holder.AddComponent<Switch>();

            // The start effects are recoloured and kept for the bubble; the generator
            // itself plays none, takes no fuel, does not attack and has no energy particles.
            StartEffects = Tint.RecolorEffects(gen.m_shieldStart, false);
            gen.m_shieldStart = new EffectList();
            gen.m_enableAttack = false;
            gen.m_fuelItems = new List<ItemDrop>();
            gen.m_defaultFuel = 0;
            gen.m_offWhenNoFuel = true;
            gen.m_energyParticles = new ParticleSystem[0];

            // The radius is fixed at the tier-one bubble size.
            gen.m_minShieldRadius = PluginConfig.BubbleDiameterFor(1) * 0.5f;
            gen.m_maxShieldRadius = PluginConfig.BubbleDiameterFor(1) * 0.5f;

            // The dome is centred on the piece.
            dome.position = clone.transform.position;

            // ManaShieldBubble is added last, after every part it should not see has been removed.
            clone.AddComponent<ManaShieldBubble>();
            Log.Info($"{PrefabName}: kept renderers under the dome: " + (kept.Count > 0 ? string.Join(", ", kept) : "none"));
        }
    }
}
