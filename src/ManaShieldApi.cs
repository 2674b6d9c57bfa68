/*
 * Gives other add-ons access to the shield: registering items that raise max mana, casting,
 * lifting, stopping and feeding a bubble, and reading mana and shield state. Calls about the local
 * player read Mana's own state. Calls about other players read values synced on that player's ZDO
 * under fixed keys. A bubble is addressed by the ZDOID handle that StartBubble returns and is
 * looked up through ZDOMan or ZNetScene, so a stale handle finds nothing. Calls that change state
 * run inside Log.Guard, so a failure is logged once and the call returns its default.
 */
using System.Collections.Generic;
using ManaShield.Core;
using ManaShield.Shield;
using UnityEngine;

namespace ManaShield
{
    /// <summary>
    /// Public cross-mod API, version 3. Everything here runs on the caller's (main) thread.
    /// </summary>
    public static class ManaShieldApi
    {
        public const int Version = 3;

        /// <summary>Prefab name to mana of items registered at runtime (for example by other mods).</summary>
        private static readonly Dictionary<string, float> Registered = new Dictionary<string, float>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Gives <paramref name="prefab"/> <paramref name="mana"/> max mana while it is carried
        /// (same rule as ExtraManaItems: each prefab type counted once). Later calls replace
        /// the value; mana &lt;= 0 unregisters.
        /// </summary>
        public static void RegisterManaItem(string prefab, float mana)
        {
            if (string.IsNullOrWhiteSpace(prefab))
            {
                return;
            }
            // Trimming comes after the blank check, so " HelmetMage " and "helmetmage" both land
            // on one entry, because the dictionary ignores case.
            prefab = prefab.Trim();
            if (mana > 0)
            {
                Registered[prefab] = mana;
            }
            else
            {
                Registered.Remove(prefab);
            }
            Log.Info($"API: mana item {prefab} = {mana:0.##}");
            // Rebuilds PluginConfig.ManaTable at once. Before the config is bound this does
            // nothing, and the RefreshDerived call inside Bind picks up anything registered
            // earlier.
            PluginConfig.RefreshManaTable();
        }

        /// <summary>
        /// The items are yielded lazily from the live dictionary, so a caller must finish
        /// enumerating before the next RegisterManaItem; changing a Dictionary during enumeration
        /// throws.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<ManaBonus> RegisteredItems
        {
            get
            {
                foreach (var pair in Registered)
                {
                    yield return new ManaBonus(pair.Key, pair.Value);
                }
            }
        }

        /// <summary>Same as the five-argument StartBubble with a height offset of 0.</summary>
        public static ZDOID StartBubble(Player player, float diameter, bool mobile, float damagePerMana)
        {
            return StartBubble(player, diameter, mobile, damagePerMana, 0f);
        }

        /// <summary>
        /// Casts a bubble for the local player. Returns the new bubble's handle, or ZDOID.None
        /// if nothing could be cast. Will NOT replace a bubble already up.
        /// <paramref name="heightOffset"/> lifts the bubble that much above the player's feet.
        /// </summary>
        public static ZDOID StartBubble(Player player, float diameter, bool mobile, float damagePerMana, float heightOffset)
        {
            // Stays None unless every check inside the guarded body passes; it also stays None if
            // SpawnBubble throws, because Guard catches the exception.
            ZDOID handle = ZDOID.None;
            Log.Guard("ManaShieldApi.StartBubble", () =>
            {
                // Only the local, living player can cast this way; the reference comparison
                // rejects remote players.
                if (player == null || player != Player.m_localPlayer || player.IsDead())
                {
                    return;
                }
                if (Mana.HasShield)
                {
                    Log.Debug("API: StartBubble refused, a bubble is already up");
                    return;
                }
                // The diameter is clamped to 0.5–200 m and damage per mana is floored at 0; for
                // example, a diameter of 500 becomes 200 and a damage of -3 becomes 0. The height
                // offset is passed on without clamping.
                handle = Casting.SpawnBubble(player, Mathf.Clamp(diameter, 0.5f, 200f), mobile ? BubbleMode.Mobile : BubbleMode.Stationary, Mathf.Max(0f, damagePerMana), null, heightOffset);
            });
            return handle;
        }

        /// <summary>
        /// Changes a live bubble's vertical offset (metres above the player's feet): 0 sits on
        /// the ground, negative burrows, positive rises. Only the bubble's owner acts; safe to
        /// call every frame.
        /// </summary>
        public static void SetBubbleHeight(ZDOID handle, float heightOffset)
        {
            ZDO z = handle != ZDOID.None && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(handle) : null;
            // Only the ZDO owner writes. The approximate comparison skips an unchanged value, so
            // calling this every frame with the same offset writes nothing.
            if (z != null && z.IsOwner() && !Mathf.Approximately(z.GetFloat("ValvoVex.ManaShield.yoff", 0f), heightOffset))
            {
                z.Set("ValvoVex.ManaShield.yoff", heightOffset);
            }
        }

        /// <summary>Shuts down the local player's bubble by the handle StartBubble returned. Safe if it ended already.</summary>
        public static void StopBubble(ZDOID handle)
        {
            Log.Guard("ManaShieldApi.StopBubble", () =>
            {
                // Acts only when the handle matches the local active shield, so handles to other
                // players' bubbles or to a bubble that has already ended are ignored.
                if (handle != ZDOID.None && Mana.ActiveShield == handle)
                {
                    Mana.ClearShield();
                    Log.Debug($"API: bubble {handle} stopped");
                }
            });
        }

        /// <summary>
        /// Feeds external damage into a bubble by handle, at a point on its surface. Does
        /// nothing (returns false) when the bubble is not found here, is not blocking, or the
        /// damage is not positive.
        /// </summary>
        public static bool AbsorbDamage(ZDOID handle, float damage, Vector3 point)
        {
            bool done = false;
            Log.Guard("ManaShieldApi.AbsorbDamage", () =>
            {
                // The lookup goes through the scene's instantiated objects, so a bubble that is
                // not loaded on this machine is not found.
                GameObject go = handle != ZDOID.None && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(handle) : null;
                ManaShieldBubble bubble = go != null ? go.GetComponent<ManaShieldBubble>() : null;
                if (bubble == null || !bubble.Blocking || damage <= 0)
                {
                    return;
                }
                bubble.Absorb(damage, point);
                // Set only after Absorb returns; if Absorb throws, Guard catches it and false is
                // returned.
                done = true;
            });
            return done;
        }

        /// <summary>
        /// True while <paramref name="player"/>'s bubble is up: for the local player from its
        /// own state, for others as synced to this machine.
        /// </summary>
        public static bool HasBubble(Player player)
        {
            if (player == null)
            {
                return false;
            }
            if (player == Player.m_localPlayer)
            {
                return Mana.HasShield;
            }
            ZDO z = ZdoOf(player);
            // For other players, the synced shield ZDOID is the only signal; None there means no
            // bubble.
            return z != null && z.GetZDOID("ValvoVex.ManaShield.shield") != ZDOID.None;
        }

        /// <summary>The local player's bubble handle (ZDOID.None if none), for StopBubble/AbsorbDamage.</summary>
        public static ZDOID LocalBubble => Mana.ActiveShield;

        /// <summary>Current mana of a player (synced; zero when unknown).</summary>
        public static float GetMana(Player player)
        {
            if (player == null)
            {
                return 0f;
            }
            if (player == Player.m_localPlayer)
            {
                return Mana.Current;
            }
            ZDO z = ZdoOf(player);
            // Remote values come from the player's ZDO, so they lag behind by the network sync and
            // read 0 when the view is invalid.
            return z != null ? z.GetFloat("ValvoVex.ManaShield.mana", 0f) : 0f;
        }

        /// <summary>Max mana of a player (synced; zero when unknown).</summary>
        public static float GetMaxMana(Player player)
        {
            if (player == null)
            {
                return 0f;
            }
            if (player == Player.m_localPlayer)
            {
                return Mana.Max;
            }
            ZDO z = ZdoOf(player);
            return z != null ? z.GetFloat("ValvoVex.ManaShield.maxmana", 0f) : 0f;
        }

        /// <summary>Locally configured minimum mana needed to cast (0 until the plugin has bound its config).</summary>
        public static float MinManaToCast => PluginConfig.MinManaToCast != null ? PluginConfig.MinManaToCast.Value : 0f;

        // -------------------------------------------------------------- internals

        private static ZDO ZdoOf(Player player)
        {
            ZNetView view = player.GetComponent<ZNetView>();
            // IsValid rejects a view whose ZDO is gone, and callers treat the resulting null as
            // unknown.
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }
    }
}
