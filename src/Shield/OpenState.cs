/*
 * Keeps the local caster's open or closed choice in a static flag and writes it, with a
 * network-time stamp, scope, guild id and colour, to the caster's own ZDO. Copy then carries those
 * fields onto each shield's ZDO. IsOpen, Fade, ColorOf and MayPass read only the shield's ZDO.
 * With no guild plugin the scope is Everyone. With the plugin an open shield is CasterOnly, or
 * Guild with a brightened guild colour when the caster's guild is found. Closing always writes
 * Everyone, guild 0 and the default green.
 */
using System;
using ManaShield.Core;
using UnityEngine;

namespace ManaShield.Shield
{
    /// <summary>
    /// Whether a caster's shields let shots through. Closed unless the staff asks
    /// for it. Kept on the caster's ZDO and copied to each of their shields.
    /// Who, with the guild plugin: just the caster, or everyone of their guild.
    /// </summary>
    internal static class OpenState
    {
        /// <summary>The default green.</summary>
        public static readonly Color DefaultGreen = new Color(0.2f, 1f, 0.35f);

        /// <summary>
        /// One flag for the whole process. Each change is compared against it, so repeated calls
        /// with the same value write nothing.
        /// </summary>
        private static bool _open;

        /// <summary>
        /// Applies the staff's own flag. Writes only when it changes.
        /// </summary>
        public static void ApplyStaff(Player player, ItemDrop.ItemData staff)
        {
            SetOpen(player, StaffOptions.WalkThrough(staff));
        }

        private static void SetOpen(Player player, bool open)
        {
            // A player whose network view is missing, not valid or not owned also returns before
            // _open changes, so the change is tried again on the next call.
            ZNetView view = player != null ? player.GetComponent<ZNetView>() : null;
            if (open == _open || view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            _open = open;
            OpenScope scope = OpenScope.Everyone;
            int guild = 0;
            Color color = DefaultGreen;
            if (_open && GuildBridge.Available)
            {
                scope = OpenScope.CasterOnly;
                try
                {
                    if (GuildBridge.TryGetGuild(player, out guild, out string guildColor))
                    {
                        scope = OpenScope.Guild;
                        if (ColorMath.TryParseHex(guildColor, out float r, out float g, out float b))
                        {
                            ColorMath.Brighten(ref r, ref g, ref b);
                            // An all-zero colour after brightening keeps the green, matching
                            // ColorOf, which treats a zero vector as unset.
                            if (r + g + b > 0f)
                            {
                                color = new Color(r, g, b);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // If the lookup throws, the scope reached before the exception is kept.
                    Log.Once("Guilds lookup for the open shield", e);
                }
            }
            LastScope = scope;
            Write(player, scope, guild, color);
            Log.Debug($"Shields {(_open ? "opened" : "closed")}: scope {scope}, guild {guild}, colour {color}");
        }

        /// <summary>Drops the flag if no shield is left.</summary>
        public static void ResetIfNoShields(Player player)
        {
            // Runs only while open and once neither a bubble nor a disc remains, then writes the
            // closed defaults.
            if (_open && !Mana.HasShield && !Mana.HasDisk)
            {
                _open = false;
                Write(player, OpenScope.Everyone, 0, DefaultGreen);
                Log.Debug("No shields left: open mode reset");
            }
        }

        /// <summary>Resets the local flag only.</summary>
        public static void ResetLocal()
        {
            // Only the static flag is cleared. The ZDO keeps what was last written, and the next
            // change is judged against false.
            _open = false;
        }

        /// <summary>The scope the caster's shields are set to.</summary>
        public static OpenScope LastScope { get; private set; }

        /// <summary>
        /// The scope a caster's shields would have: all of her guild if the guild
        /// plugin knows her guild, else just her; everyone without the plugin.
        /// </summary>
        public static OpenScope ScopeFor(Player player)
        {
            // Gives the same scope SetOpen would choose, without writing anything; a throwing
            // lookup counts as no guild.
            if (!GuildBridge.Available)
            {
                return OpenScope.Everyone;
            }
            try
            {
                return GuildBridge.TryGetGuild(player, out _, out _) ? OpenScope.Guild : OpenScope.CasterOnly;
            }
            catch (Exception)
            {
                return OpenScope.CasterOnly;
            }
        }

        private static void Write(Player player, OpenScope scope, int guild, Color color)
        {
            ZNetView view = player != null ? player.GetComponent<ZNetView>() : null;
            // Only the owner of the player's network view writes its ZDO.
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            var zdo = view.GetZDO();
            zdo.Set("ValvoVex.ManaShield.open", _open);
            // The stamp is network-time ticks, or zero without a network; Fade reads zero as no
            // timing.
            zdo.Set("ValvoVex.ManaShield.opentime", ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L);
            zdo.Set("ValvoVex.ManaShield.openscope", (int)scope);
            zdo.Set("ValvoVex.ManaShield.openguild", guild);
            zdo.Set("ValvoVex.ManaShield.opencolor", new Vector3(color.r, color.g, color.b));
        }

        /// <summary>Copies the caster's flag to a shield's ZDO (no-op if unchanged).</summary>
        public static void Copy(ZDO caster, ZDO shield)
        {
            if (caster == null || shield == null)
            {
                return;
            }
            // Only the flag and stamp are compared. A new write keeps the same flag but carries a
            // new stamp, so it still copies scope, guild and colour.
            bool open = caster.GetBool("ValvoVex.ManaShield.open", false);
            long time = caster.GetLong("ValvoVex.ManaShield.opentime", 0L);
            if (shield.GetBool("ValvoVex.ManaShield.open", false) == open
                && shield.GetLong("ValvoVex.ManaShield.opentime", 0L) == time)
            {
                return;
            }
            shield.Set("ValvoVex.ManaShield.open", open);
            shield.Set("ValvoVex.ManaShield.opentime", time);
            shield.Set("ValvoVex.ManaShield.openscope", caster.GetInt("ValvoVex.ManaShield.openscope", 0));
            shield.Set("ValvoVex.ManaShield.openguild", caster.GetInt("ValvoVex.ManaShield.openguild", 0));
            shield.Set("ValvoVex.ManaShield.opencolor", caster.GetVec3("ValvoVex.ManaShield.opencolor", Vector3.zero));
        }

        /// <summary>True while the shield's caster has let it be passed through.</summary>
        public static bool IsOpen(ZDO shield)
        {
            return shield != null && shield.GetBool("ValvoVex.ManaShield.open", false);
        }

        /// <summary>0..1: full, then a short fade while it comes down.</summary>
        public static float Fade(ZDO shield)
        {
            if (shield == null)
            {
                return 0f;
            }
            bool open = shield.GetBool("ValvoVex.ManaShield.open", false);
            long time = shield.GetLong("ValvoVex.ManaShield.opentime", 0L);
            if (time == 0 || ZNet.instance == null)
            {
                return open ? 1f : 0f;
            }
            // The stored ticks become a DateTime again, so the age is measured on the same network
            // clock that Write used.
            var age = ZNet.instance.GetTime() - new System.DateTime(time);
            return OpenRule.Fade(open, age.TotalSeconds, 1f);
        }

        /// <summary>What the caster chose: a green by default, or the guild's colour.</summary>
        public static Color ColorOf(ZDO shield)
        {
            Vector3 v = shield != null ? shield.GetVec3("ValvoVex.ManaShield.opencolor", Vector3.zero) : Vector3.zero;
            return v.sqrMagnitude > 0f ? new Color(v.x, v.y, v.z) : DefaultGreen;
        }

        /// <summary>True if a marker (weapon, arrow, fireball) is allowed through.</summary>
        public static bool MayPass(ZDO shield, Player player)
        {
            if (player == null || !IsOpen(shield))
            {
                return false;
            }
            // The passer's guild is looked up only for Guild scope; for every other scope null is
            // passed.
            OpenScope scope = (OpenScope)shield.GetInt("ValvoVex.ManaShield.openscope", 0);
            return OpenRule.MayPass(true, scope,
                shield.GetLong("ValvoVex.ManaShield.casterpid", 0L),
                shield.GetInt("ValvoVex.ManaShield.openguild", 0),
                player.GetPlayerID(),
                scope == OpenScope.Guild ? GuildBridge.GuildIdOf(player) : null);
        }
    }
}
