/*
 * Stand-in for BepInEx's chainloader (BepInEx.Bootstrap): loads each DLL of the plugins folder
 * (reusing an assembly of the same simple name already in the process), finds its [BepInPlugin]
 * classes, orders them by their dependencies, skips one whose hard dependency is missing, and
 * creates each on its own GameObject (its Awake runs then).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private static bool _resolving;

        /// <summary>Host entry: loads and starts every plug-in in pluginsDir; configs go to configDir.</summary>
        public static void LoadPlugins(string pluginsDir, string configDir)
        {
            Paths.ConfigPath = configDir;
            Directory.CreateDirectory(configDir);
            if (!_resolving)
            {
                // A plug-in referring to another by name (Type.GetType, references) gets the loaded one.
                _resolving = true;
                AppDomain.CurrentDomain.AssemblyResolve += (_, e) => Loaded(new AssemblyName(e.Name).Name);
            }

            var pending = new List<Type>();
            foreach (string path in Directory.GetFiles(pluginsDir, "*.dll").OrderBy(p => p, StringComparer.Ordinal))
            {
                try
                {
                    Assembly asm = LoadAssembly(path);
                    Type[] types;
                    try { types = asm.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                    pending.AddRange(types.Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null));
                }
                catch (Exception e)
                {
                    Log.LogError($"Could not load {Path.GetFileName(path)}: {e.Message}");
                }
            }

            // Jotunn is part of the host, so it always counts as present.
            var present = new HashSet<string>(PluginInfos.Where(p => p.Value.Instance != null).Select(p => p.Key)) { Jotunn.Main.ModGuid };
            pending.RemoveAll(t => present.Contains(GuidOf(t)));
            while (pending.Count > 0)
            {
                // Next: one whose dependencies are no longer waiting in the list; with none (a cycle), the first.
                Type next = pending.FirstOrDefault(t => Deps(t).All(d => !pending.Any(p => GuidOf(p) == d.DependencyGUID))) ?? pending[0];
                pending.Remove(next);
                BepInPlugin meta = next.GetCustomAttribute<BepInPlugin>();
                string[] missing = Deps(next).Where(d => d.Flags == BepInDependency.DependencyFlags.HardDependency && !present.Contains(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToArray();
                if (missing.Length > 0)
                {
                    Log.LogError($"Could not load [{meta.Name} {meta.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }
                Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                try
                {
                    var plugin = (BaseUnityPlugin)new GameObject(meta.GUID).AddComponent(next);
                    PluginInfos[meta.GUID] = plugin.Info;
                    present.Add(meta.GUID);
                }
                catch (Exception e)
                {
                    Log.LogError($"Error loading [{meta.Name}]: {e}");
                }
            }
        }

        private static string GuidOf(Type t) => t.GetCustomAttribute<BepInPlugin>().GUID;

        private static IEnumerable<BepInDependency> Deps(Type t) => t.GetCustomAttributes<BepInDependency>();

        private static Assembly Loaded(string name) => AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);

        private static Assembly LoadAssembly(string path)
        {
            AssemblyName name = AssemblyName.GetAssemblyName(path);
            Assembly asm = Loaded(name.Name);
            if (asm != null) return asm;
            // One the process can load by name (a test referencing it) is that same copy; otherwise the file.
            try { return Assembly.Load(new AssemblyName(name.Name)); }
            catch (FileNotFoundException) { return Assembly.LoadFrom(path); }
        }
    }
}
