/*
 * Stand-in for the optional guild add-on: a BepInEx plug-in and its API, as GuildBridge reads them
 * by reflection (IsLoaded, GetPlayerGuild(player).General.id / .color). It keeps which guild
 * (id, colour) each player is in; the runner's `guild ID COLOR [spawned]` calls HostJoin.
 */
using System.Collections.Generic;
using BepInEx;

namespace Guilds
{
    public class GuildGeneral
    {
        public int id;
        public string color;
    }

    public class Guild
    {
        public GuildGeneral General;
    }

    public static class API
    {
        private static readonly Dictionary<long, Guild> Members = new Dictionary<long, Guild>();
        internal static bool Loaded;

        public static bool IsLoaded() => Loaded;

        public static Guild GetPlayerGuild(Player player) => player != null && Members.TryGetValue(player.GetPlayerID(), out Guild guild) ? guild : null;

        /// <summary>Host entry: puts the player in guild <paramref name="id"/> of colour <paramref name="color"/> (e.g. #804000).</summary>
        public static void HostJoin(Player player, int id, string color)
        {
            Members[player.GetPlayerID()] = new Guild { General = new GuildGeneral { id = id, color = color } };
        }
    }

    [BepInPlugin("org.bepinex.plugins.guilds", "Guilds", "1.0.0")]
    public class GuildsPlugin : BaseUnityPlugin
    {
        private void Awake() => API.Loaded = true;
    }
}
