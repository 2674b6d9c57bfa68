/*
 * Stand-in for BepInEx's plug-in surface: the BepInPlugin and BepInDependency attributes,
 * BaseUnityPlugin (a MonoBehaviour whose Logger is named after the plug-in and whose Config is
 * <config dir>/<guid>.cfg), PluginInfo and Paths.ConfigPath (set by the chainloader).
 */
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class BepInPlugin : System.Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }
    }

    [System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : System.Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = "";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private PluginInfo _info;
        private ManualLogSource _logger;
        private ConfigFile _config;

        // Made on first use, so they are ready in Awake however the component was created.
        public PluginInfo Info => _info ??= new PluginInfo
        {
            Metadata = GetType().GetCustomAttribute<BepInPlugin>(),
            Instance = this
        };

        protected ManualLogSource Logger => _logger ??= new ManualLogSource(Info.Metadata.Name);

        public ConfigFile Config => _config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), false);
    }
}
