/*
 * The runner: plays the host's part. It puts the plug-ins in a plugins folder inside the data
 * folder and loads them like BepInEx's chainloader, builds the stand-in world, raises Jotunn's
 * prefab and item events, logs the player in, then runs frames on the commands read from standard
 * input, one a line, printing the plug-ins' log, the player's messages and what it is asked to show.
 *
 * Usage: Runner DATA_FOLDER [--example] [--guilds]
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;

internal static class Program
{
    private static readonly string[] PluginFiles = { "ManaShield.dll", "ManaShieldExample.dll", "Guilds.dll" };

    private static int Main(string[] args)
    {
        string data = Path.GetFullPath(args.Length > 0 && !args[0].StartsWith("--") ? args[0] : "data");
        string plugins = Path.Combine(data, "plugins");
        Directory.CreateDirectory(plugins);
        string available = Path.Combine(System.AppContext.BaseDirectory, "plugins-available");
        foreach (string file in PluginFiles)
        {
            File.Delete(Path.Combine(plugins, file));
            bool wanted = file == "ManaShield.dll" || (file == "Guilds.dll" ? args.Contains("--guilds") : args.Contains("--example"));
            if (wanted) File.Copy(Path.Combine(available, file), Path.Combine(plugins, file));
        }

        Chainloader.LoadPlugins(plugins, data);
        HostWorld.Build(data);
        PrefabManager.Instance.RaiseVanillaPrefabsAvailable();
        ItemManager.Instance.RaiseItemsRegistered();
        HostWorld.Login();
        HostWorld.Frame();

        string line;
        while ((line = System.Console.In.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            System.Console.Out.WriteLine("> " + line);
            if (line == "quit") break;
            try
            {
                Run(line.Split(' ', System.StringSplitOptions.RemoveEmptyEntries));
            }
            catch (System.Exception e)
            {
                System.Console.Out.WriteLine("runner: " + e.Message);
            }
        }
        Quit();
        return 0;
    }

    private static readonly Dictionary<string, GameObject> LastSpawned = new Dictionary<string, GameObject>();

    /// <summary>The last spawned object of that kind, still there.</summary>
    private static GameObject Spawned(string kind) =>
        LastSpawned.TryGetValue(kind, out var go) && go ? go : throw new System.InvalidOperationException("no " + kind + " spawned");

    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    private static Vector3 V(string[] a, int i) => new Vector3(F(a[i]), F(a[i + 1]), F(a[i + 2]));

    private static void Run(string[] a)
    {
        switch (a[0])
        {
            case "wait": HostWorld.Wait(F(a[1])); break;
            case "give": HostWorld.Give(a[1], a.Length > 2 ? int.Parse(a[2]) : 1); break;
            case "equip": HostWorld.Equip(a[1]); break;
            case "press": HostWorld.Press(a[1]); break;
            case "key": HostWorld.Key(a[1]); break;
            case "screen": System.Console.Out.Write(HostWorld.Screen()); break;
            case "look": System.Console.Out.Write(HostWorld.Look()); break;
            case "hover": HostWorld.Hover(int.Parse(a[1])); break;
            case "click": HostWorld.Click(int.Parse(a[1])); break;
            case "shoot": HostWorld.Shoot(F(a[1]), V(a, 2), V(a, 5)); break;
            case "melee": HostWorld.Melee(F(a[1]), V(a, 2), a.Length > 5 ? Spawned(a[5]) : null); break;
            case "walk": HostWorld.Walk(V(a, 1), F(a[4])); break;
            case "spawn": LastSpawned[a[1]] = HostWorld.Spawn(a[1], V(a, 2), V(a, 5)); break;
            case "recipe": System.Console.Out.Write(HostWorld.Recipe(a[1])); break;
            case "set": Set(a[1]); break;
            case "sync": SynchronizationManager.Instance.ApplyServerValues(a.Skip(1).Select(Pair)); break;
            case "logout": HostWorld.Logout(); break;
            case "login": HostWorld.Login(); break;
            case "guild": Guild(int.Parse(a[1]), a.Length > 2 ? a[2] : null, a.Length > 3 && a[3] == "spawned"); break;
            default: System.Console.Out.WriteLine("runner: unknown command " + a[0]); return;
        }
        HostWorld.Frame();
    }

    private static KeyValuePair<string, string> Pair(string kv)
    {
        int eq = kv.IndexOf('=');
        return new KeyValuePair<string, string>(kv.Substring(0, eq), kv.Substring(eq + 1));
    }

    /// <summary>A local settings change: the entry with that key in any loaded plug-in's config.</summary>
    private static void Set(string kv)
    {
        var pair = Pair(kv);
        foreach (var info in Chainloader.PluginInfos.Values)
            info.Instance.Config.Find(pair.Key)?.SetSerializedValue(pair.Value);
    }

    /// <summary>The local player, or the last spawned Player, joins a guild. The guild add-on is
    /// found by name, so the runner works without it.</summary>
    private static void Guild(int id, string color, bool spawned)
    {
        var api = System.Type.GetType("Guilds.API, Guilds");
        if (api == null) { System.Console.Out.WriteLine("runner: the guild add-on is not loaded (--guilds)"); return; }
        var player = spawned ? Spawned("Player").GetComponent<Player>() : Player.m_localPlayer;
        api.GetMethod("HostJoin").Invoke(null, new object[] { player, id, color });
    }

    private static void Quit()
    {
        HostWorld.Logout();
        foreach (var info in Chainloader.PluginInfos.Values) Object.Destroy(info.Instance.gameObject);
        HostWorld.Frame();
        int left = HarmonyLib.Harmony.GetAllPatchedMethods().Select(HarmonyLib.Harmony.GetPatchInfo)
            .Sum(p => p.Prefixes.Count + p.Postfixes.Count + p.Transpilers.Count + p.Finalizers.Count);
        System.Console.Out.WriteLine($"Harmony patches left: {left}");
    }
}
