/*
 * Builds the craftable staff by cloning the game's shield staff once vanilla prefabs exist, then
 * rewrites its shared data. Both attacks become cost-free and recoloured. The shield staff's cast
 * moves to the secondary slot with its projectile and hit effects stripped. The primary becomes
 * the fireball staff's attack firing one ball built from the fireball and ice-shard attacks. The
 * recipe is rebuilt from settings when items are registered and again on every settings change,
 * with base and per-level costs merged by item. Static helpers map any item to its level, mana
 * bonus and prefab name, and recognise the staff by its shared name token.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using ManaShield.Core;
using UnityEngine;

namespace ManaShield.Shield
{
    /// <summary>
    /// The staff. Clone of the game's StaffShield (so its look and model come
    /// along), its primary from StaffFireball, free to cast.
    /// </summary>
    internal static class ManaShieldItem
    {
        public const string PrefabName = "ManaShield";
        public const string BasePrefab = "StaffShield";
        public const string PrimaryPrefab = "StaffFireball";
        public const string NameToken = "$item_ds_manashield";
        public const int MaxLevel = 5;
        public const string DescToken = "$item_ds_manashield_desc";

        /// <summary>
        /// Set only by Create. It stays null until then, or if building throws first, and
        /// ApplyRecipe does nothing while its recipe is null.
        /// </summary>
        private static CustomItem _item;

        public static void Register()
        {
            // ApplyRecipe is hooked twice: once for the first moment the item database exists, and
            // again for every later settings change.
            PrefabManager.OnVanillaPrefabsAvailable += Create;
            ItemManager.OnItemsRegistered += ApplyRecipe;
            PluginConfig.Changed += ApplyRecipe;
        }

        private static void Create()
        {
            // Create unhooks itself before doing any work, so the staff is cloned only once even
            // if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            try
            {
                // This first recipe only has base costs. Parse errors are not collected here
                // because ApplyRecipe parses the same settings again, logs the errors and adds
                // upgrade costs.
                var cfg = new ItemConfig
                {
                    Name = NameToken,
                    Description = DescToken,
                    CraftingStation = StationName(PluginConfig.CraftingStation.Value),
                    MinStationLevel = PluginConfig.StationLevel.Value
                };
                foreach (Requirement r in ConfigParsing.ParseRequirements(PluginConfig.Requirements.Value, null))
                {
                    // The per-level amount is zero here; upgrade costs only arrive through
                    // ApplyRecipe.
                    cfg.AddRequirement(r.Prefab, r.Amount, 0);
                }
                _item = new CustomItem(PrefabName, BasePrefab, cfg);
                if (_item.ItemPrefab == null)
                {
                    Log.Error("Could not clone StaffShield; the Mana Shield item is unavailable.");
                    return;
                }
                // Setup and tinting run before RenderIcon so the rendered icon shows the tinted
                // model. AddItem comes last, so only a finished item is registered.
                SetupItem(_item.ItemDrop.m_itemData.m_shared);
                Tint.GlowTip(_item.ItemPrefab);
                RenderIcon(_item);
                ItemManager.Instance.AddItem(_item);
                Log.Info("Registered ManaShield (clone of StaffShield, primary from StaffFireball).");
            }
            catch (Exception e)
            {
                Log.Error("Creating the Mana Shield item failed: " + e);
            }
        }

        /// <summary>
        /// Turns the cloned data into a single, unstackable, five-level item. It has no durability,
        /// repair, damage, status effects or eitr regeneration change, and its effect lists are
        /// recoloured.
        /// </summary>
        private static void SetupItem(ItemDrop.ItemData.SharedData shared)
        {
            shared.m_name = NameToken;
            shared.m_description = DescToken;
            shared.m_maxStackSize = 1;
            shared.m_maxQuality = MaxLevel;
            shared.m_useDurability = false;
            shared.m_canBeReparied = false;
            shared.m_damages = default(HitData.DamageTypes);
            shared.m_attackStatusEffect = null;
            shared.m_equipStatusEffect = null;
            shared.m_consumeStatusEffect = null;
            shared.m_eitrRegenModifier = 0f;
            shared.m_startEffect = Tint.RecolorEffects(shared.m_startEffect, false);
            shared.m_triggerEffect = Tint.RecolorEffects(shared.m_triggerEffect, false);
            shared.m_trailStartEffect = Tint.RecolorEffects(shared.m_trailStartEffect, false);
            shared.m_holdStartEffect = Tint.RecolorEffects(shared.m_holdStartEffect, false);

            // Cast = clone of StaffShield's attack, free, without projectile or hit effects.
            Attack castFrom = shared.m_attack;
            // Without a usable cast, the secondary slot keeps whatever the clone already had.
            if (castFrom == null || string.IsNullOrEmpty(castFrom.m_attackAnimation))
            {
                Log.Warning("StaffShield has no primary attack; the Mana Shield can't raise its bubble.");
            }
            else
            {
                Log.Info(
                    $"Bubble cast from {BasePrefab}: animation '{castFrom.m_attackAnimation}', state " +
                    $"{shared.m_animationState}, type {castFrom.m_attackType}, " +
                    $"projectile {(castFrom.m_attackProjectile ? castFrom.m_attackProjectile.name : "none")}, " +
                    $"eitr {castFrom.m_attackEitr}");
                // Edits go to a clone rather than castFrom, because the fallback path below clones
                // castFrom again for the primary.
                var cast = castFrom.Clone();
                MakeFree(cast);
                // AttackType None, together with the cleared projectile and spawn fields and empty
                // effect lists, leaves only the animation and the effects MakeFree recolours. The
                // lists are set to empty ones rather than null.
                cast.m_attackType = Attack.AttackType.None;
                cast.m_attackProjectile = null;
                cast.m_spawnOnTrigger = null;
                cast.m_spawnOnHit = null;
                cast.m_hitEffect = new EffectList();
                cast.m_hitTerrainEffect = new EffectList();
                shared.m_secondaryAttack = cast;
            }

            // Primary = the fireball's attack, free, firing one ball.
            var fireball = PrefabManager.Instance.GetPrefab(PrimaryPrefab);
            // Each null-conditional turns a missing component or data link into a null attack
            // instead of an exception.
            var fireballAttack = fireball != null ? fireball.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack : null;
            var ice = PrefabManager.Instance.GetPrefab(BallPrefab.ShardItem);
            var iceAttack = ice != null ? ice.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack : null;
            // The ball is built only when the fireball attack exists; iceAttack may be null and is
            // passed on as is.
            var ball = fireballAttack != null ? BallPrefab.Create(fireballAttack, iceAttack) : null;
            // Fallback: the primary becomes a clone of the shield cast, or a fresh Attack when
            // there is none, with its animation blanked.
            if (fireballAttack == null || ball == null)
            {
                Log.Warning($"'{PrimaryPrefab}' or its projectile not found; the Mana Shield has no primary attack.");
                shared.m_attack = castFrom != null ? castFrom.Clone() : new Attack();
                shared.m_attack.m_attackAnimation = "";
                return;
            }
            Log.Info(
                $"Primary from {PrimaryPrefab}: animation '{fireballAttack.m_attackAnimation}', type {fireballAttack.m_attackType}, " +
                $"projectile '{fireballAttack.m_attackProjectile.name}', vel {fireballAttack.m_projectileVel}, " +
                $"projectiles {fireballAttack.m_projectiles}, eitr {fireballAttack.m_attackEitr}");
            var attack = fireballAttack.Clone();
            MakeFree(attack);
            // One projectile in one burst, so each use fires a single ball whatever counts the
            // fireball staff had.
            attack.m_attackProjectile = ball;
            attack.m_projectiles = 1;
            attack.m_projectileBursts = 1;
            attack.m_spawnOnTrigger = null;
            attack.m_spawnOnHit = null;
            shared.m_attack = attack;
        }

        /// <summary>
        /// Used on both attacks. It zeroes every resource cost, turns off reload, bow draw and item
        /// consumption, and recolours four effect lists.
        /// </summary>
        private static void MakeFree(Attack attack)
        {
            attack.m_attackEitr = 0f;
            attack.m_attackStamina = 0f;
            attack.m_attackHealth = 0f;
            attack.m_attackHealthPercentage = 0f;
            attack.m_attackAdrenaline = 0f;
            attack.m_attackUseAdrenaline = 0f;
            attack.m_requiresReload = false;
            attack.m_bowDraw = false;
            attack.m_consumeItem = false;
            attack.m_startEffect = Tint.RecolorEffects(attack.m_startEffect, false);
            attack.m_triggerEffect = Tint.RecolorEffects(attack.m_triggerEffect, false);
            attack.m_trailStartEffect = Tint.RecolorEffects(attack.m_trailStartEffect, false);
            attack.m_burstEffect = Tint.RecolorEffects(attack.m_burstEffect, false);
        }

        private static void RenderIcon(CustomItem item)
        {
            try
            {
                // If the render returns null or throws, the icon copied from the shield staff
                // stays.
                Sprite sprite = RenderManager.Instance.Render(item.ItemPrefab, RenderManager.IsometricRotation);
                if (sprite != null)
                {
                    item.ItemDrop.m_itemData.m_shared.m_icons = new[] { sprite };
                }
            }
            catch (Exception e)
            {
                Log.Warning("Could not render the Mana Shield icon; keeping the StaffShield one: " + e.Message);
            }
        }

        /// <summary>
        /// Mana an item gives: a Mana Staff by its level, anything else from the
        /// configured table by its prefab. Zero for everything else.
        /// </summary>
        public static float ManaBonus(ItemDrop.ItemData item, int level = -1)
        {
            string prefab = PrefabOf(item);
            if (prefab == null)
            {
                return 0f;
            }
            if (IsManaShield(item))
            {
                // The negated comparison also treats NaN as off, so any setting that is not above
                // zero disables staff mana.
                if (!(PluginConfig.StaffMana.Value > 0f))
                {
                    return 0f;
                }
                return PluginConfig.StaffManaFor(level > 0 ? level : item.m_quality);
            }
            // Any other item is looked up by its prefab name in the configured table, and a name
            // not in the table gives zero.
            return PluginConfig.ManaTable.TryGetValue(prefab, out float mana) ? mana : 0f;
        }

        /// <summary>Level of a Mana Staff, 1..5; 1 for anything else.</summary>
        public static int LevelOf(ItemDrop.ItemData item)
        {
            if (item == null || !IsManaShield(item))
            {
                return 1;
            }
            // For example, a quality of 7 gives 5 and a quality of 0 gives 1.
            return Mathf.Clamp(item.m_quality, 1, MaxLevel);
        }

        public static bool IsManaShield(ItemDrop.ItemData item)
        {
            // Matching is by shared name token only, so any item whose shared name equals the
            // token counts, with or without a drop prefab.
            return item != null && item.m_shared != null && item.m_shared.m_name == NameToken;
        }

        /// <summary>
        /// The prefab name an item counts as: its drop prefab, or the Mana Shield's
        /// own prefab name when only its shared data identifies it.
        /// </summary>
        public static string PrefabOf(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return null;
            }
            // The drop prefab name takes precedence; the token fallback only applies when that
            // prefab is missing.
            if (item.m_dropPrefab != null)
            {
                return item.m_dropPrefab.name;
            }
            return item.m_shared != null && item.m_shared.m_name == NameToken ? PrefabName : null;
        }

        /// <summary>
        /// Builds the recipe from the configured requirements: the crafting station
        /// and its level, the resources to craft one and the resources per upgrade
        /// level. Merges duplicate items and skips unknown ones, so a typo only
        /// costs that entry.
        /// </summary>
        public static void ApplyRecipe()
        {
            Log.Guard("ManaShieldItem.ApplyRecipe", () =>
            {
                Recipe recipe = _item?.Recipe?.Recipe;
                // Returns quietly before the item exists or before the item database and scene are
                // loaded. Settings changes that come that early have no effect here, and the
                // items-registered call applies the recipe later.
                if (recipe == null || ObjectDB.instance == null || ZNetScene.instance == null)
                {
                    return;
                }
                string stationName = StationName(PluginConfig.CraftingStation.Value);
                CraftingStation station = null;
                if (!string.IsNullOrEmpty(stationName))
                {
                    GameObject stationPrefab = ZNetScene.instance.GetPrefab(stationName);
                    station = stationPrefab != null ? stationPrefab.GetComponent<CraftingStation>() : null;
                    // A non-empty name that resolves to no station falls back to hand crafting
                    // with a warning. "None" or a blank setting gives hand crafting silently.
                    if (station == null)
                    {
                        Log.Warning("Crafting station '" + PluginConfig.CraftingStation.Value + "' not found; the Mana Shield is crafted by hand.");
                    }
                }
                List<string> errors = new List<string>();
                Dictionary<string, Piece.Requirement> byItem =
                    new Dictionary<string, Piece.Requirement>(StringComparer.OrdinalIgnoreCase);
                List<Piece.Requirement> reqs = new List<Piece.Requirement>();
                foreach (Requirement r in ConfigParsing.ParseRequirements(PluginConfig.Requirements.Value, errors))
                {
                    Add(r, false, byItem, reqs, errors);
                }
                foreach (Requirement up in ConfigParsing.ParseRequirements(PluginConfig.UpgradeRequirements.Value, errors))
                {
                    Add(up, true, byItem, reqs, errors);
                }
                foreach (string e in errors)
                {
                    Log.Warning("Requirements: " + e);
                }
                recipe.m_craftingStation = station;
                recipe.m_minStationLevel = PluginConfig.StationLevel.Value;
                // When no entry is valid, the existing resources are kept rather than cleared.
                if (reqs.Count > 0)
                {
                    recipe.m_resources = reqs.ToArray();
                }
                if (_item?.ItemDrop != null)
                {
                    // The level cap is set again on each apply.
                    _item.ItemDrop.m_itemData.m_shared.m_maxQuality = MaxLevel;
                }
                Log.Debug($"Recipe: {(station != null ? station.name : "hand")} lvl {recipe.m_minStationLevel}, {reqs.Count} requirement(s), max level {MaxLevel}");
            });
        }

        private static string StationName(string configured)
        {
            // A setting that is blank, or "None" in any case after trimming, maps to an empty
            // name. Anything else is trimmed and translated by CraftingStations.GetInternalName.
            return string.IsNullOrWhiteSpace(configured) || configured.Trim().Equals("None", StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : CraftingStations.GetInternalName(configured.Trim());
        }

        /// <summary>
        /// The first time an item is seen, it is looked up in the item database; a name with no
        /// ItemDrop is reported and skipped. The same Requirement object sits in both byItem and
        /// reqs, so later amounts added through byItem change the list entry.
        /// </summary>
        private static void Add(Requirement r, bool upgrade, Dictionary<string, Piece.Requirement> byItem, List<Piece.Requirement> reqs, List<string> errors)
        {
            if (!byItem.TryGetValue(r.Prefab, out Piece.Requirement res))
            {
                GameObject item = ObjectDB.instance.GetItemPrefab(r.Prefab);
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    errors.Add("'" + r.Prefab + "' is not an item");
                    return;
                }
                // Both amounts start at zero and are only summed afterwards, so an item listed
                // only under upgrades costs nothing to craft.
                res = new Piece.Requirement { m_resItem = drop, m_amount = 0, m_amountPerLevel = 0, m_recover = true };
                byItem[r.Prefab] = res;
                reqs.Add(res);
            }
            if (upgrade)
            {
                res.m_amountPerLevel += r.Amount;
            }
            else
            {
                res.m_amount += r.Amount;
            }
        }
    }
}
