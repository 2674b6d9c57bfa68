/*
 * Looks up a player's guild id through an optional guild add-on that is reached only by
 * reflection, so the shield code runs whether or not the add-on is installed. Look resolves the
 * API's methods and the General.id and General.color fields once. Available adds the add-on's own
 * loaded check. TryGetGuild reads the id and colour directly, while GuildIdOf wraps it with
 * exception handling and a two-second cache per player. Every failure comes out as no guild.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ManaShield.Shield
{
    /// <summary>
    /// Reads a player's guild through the Guilds mod's API
    /// (<c>Guilds.API.GetPlayerGuild(Player)</c>), so open shields can let the caster's guild through.
    /// <para>
    /// Soft dependency: Guilds is found by reflection and, when absent, every check returns
    /// false. Lookups are cached per player for a moment.
    /// </para>
    /// </summary>
    internal static class GuildBridge
    {
        /// <summary>The Guilds mod's plugin GUID.</summary>
        public const string Guid = "org.bepinex.plugins.guilds";

        /// <summary>
        /// Set before the lookup, so a failed or partial lookup is never retried; the methods stay
        /// null and Available stays false.
        /// </summary>
        private static bool _looked;
        private static MethodInfo _isLoaded;
        private static MethodInfo _getPlayerGuild;

        /// <summary>Field paths off the returned value: <c>.General.id</c> and <c>.General.color</c> (the latter optional).</summary>
        private static FieldInfo _general, _id, _color;

        /// <summary>Per-player cache: guild id (null when guildless) with lookup time.</summary>
        private static readonly Dictionary<long, KeyValuePair<int?, float>> Cache = new Dictionary<long, KeyValuePair<int?, float>>();

        /// <summary>How long a lookup stays good.</summary>
        private const float CacheSeconds = 2f;

        /// <summary>True if the Guilds mod is present, its API has been found and it reports itself loaded.</summary>
        public static bool Available
        {
            get
            {
                Look();
                if (_getPlayerGuild == null) return false;
                try
                {
                    // A missing IsLoaded method counts as loaded; only GetPlayerGuild is required.
                    // This invoke runs on every read of Available, so it repeats for each uncached
                    // lookup.
                    return _isLoaded == null || (bool)_isLoaded.Invoke(null, null);
                }
                catch (Exception e)
                {
                    Log.Once("Guilds.API.IsLoaded", e);
                    return false;
                }
            }
        }

        /// <summary>Find the Guilds API by name (no compile dependency on the other mod).</summary>
        private static void Look()
        {
            if (_looked) return;
            _looked = true;
            try
            {
                // The assembly-qualified name resolves only when an assembly named Guilds can be
                // found and exposes Guilds.API.
                Type api = Type.GetType("Guilds.API, Guilds");
                if (api == null)
                {
                    Log.Info("Guilds mod not found: an open shield lets every player through.");
                    return;
                }
                _isLoaded = api.GetMethod("IsLoaded", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                _getPlayerGuild = api.GetMethod("GetPlayerGuild", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Player) }, null);
                Type info = _getPlayerGuild?.ReturnType;
                FieldInfo general = info?.GetField("General");
                FieldInfo id = general?.FieldType.GetField("id");
                FieldInfo color = general?.FieldType.GetField("color");
                // The shape test requires GetPlayerGuild(Player), a General field on its return
                // type and an int id inside that field. Clearing _getPlayerGuild makes Available
                // false from then on.
                if (_getPlayerGuild == null || general == null || id == null || id.FieldType != typeof(int))
                {
                    Log.Warning("Guilds mod found, but its API isn't the expected shape (Guilds.API.GetPlayerGuild(Player).General.id); an open shield lets every player through.");
                    _getPlayerGuild = null;
                    return;
                }
                _general = general;
                _id = id;
                // The colour field is optional and kept only when it is a string; otherwise
                // colours read as null.
                _color = color != null && color.FieldType == typeof(string) ? color : null;
                Log.Info($"Guilds mod found ({api.Assembly.GetName().Version}): open shields let the caster's guild through.");
            }
            catch (Exception e)
            {
                Log.Warning("Looking up the Guilds mod failed; an open shield lets every player through: " + e.Message);
                _getPlayerGuild = null;
            }
        }

        /// <summary>True if the player's guild (id and colour) could be read.</summary>
        public static bool TryGetGuild(Player player, out int id, out string color)
        {
            id = 0;
            color = null;
            if (player == null || !Available) return false;
            // Invoke and the unboxing cast can throw; TryGetGuild doesn't catch, but GuildIdOf
            // does. A null result or a null General both count as guildless.
            object info = _getPlayerGuild.Invoke(null, new object[] { player });
            object general = info != null ? _general.GetValue(info) : null;
            if (general == null) return false;
            id = (int)_id.GetValue(general);
            color = _color?.GetValue(general) as string;
            return true;
        }

        /// <summary>The player's guild id, or null when guildless / not loaded.</summary>
        public static int? GuildIdOf(Player player)
        {
            if (player == null) return null;
            long uid = player.GetPlayerID();
            float now = Time.time;
            // A hit needs an entry younger than 2 s of Time.time: a value read at 10.0 is reused
            // until just before 12.0 and refreshed at 12.0 or later.
            if (Cache.TryGetValue(uid, out KeyValuePair<int?, float> cached) && now - cached.Value < CacheSeconds)
                return cached.Key;

            int? id = null;
            try
            {
                if (TryGetGuild(player, out int gid, out _)) id = gid;
            }
            catch (Exception e)
            {
                Log.Once("Guilds.API.GetPlayerGuild", e);
            }
            // Null results are cached too, so a guildless player or a failed call isn't queried
            // again for two seconds.
            Cache[uid] = new KeyValuePair<int?, float>(id, now);
            return id;
        }
    }
}
