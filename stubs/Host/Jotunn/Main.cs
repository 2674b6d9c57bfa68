/*
 * Stand-in for Jotunn's plug-in surface: Main.ModGuid, the NetworkCompatibility and
 * SynchronizationMode attributes (ignored: one peer plays server and client), and the
 * BindConfig extension, which binds through ConfigFile.Bind and tags the entry with whether it is
 * synced (the SynchronizationManager reads that tag on a server push).
 */
using BepInEx.Configuration;
using Jotunn.Configs;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod = 2 }
    public enum VersionStrictness { Minor = 2 }
    public enum AdminOnlyStrictness { IfOnServer }

    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : System.Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion) { }
    }

    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class SynchronizationModeAttribute : System.Attribute
    {
        public SynchronizationModeAttribute(AdminOnlyStrictness enforceAdminOnly) { }
    }
}

namespace Jotunn.Configs
{
    /// <summary>The tag BindConfig puts on an entry: synced (admin only).</summary>
    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }
}

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        public static ConfigEntry<T> BindConfig<T>(this ConfigFile config, string section, string key, T defaultValue, string description,
            bool synced = true, int order = 0, AcceptableValueBase acceptableValues = null)
        {
            var tag = new ConfigurationManagerAttributes { IsAdminOnly = synced };
            return config.Bind(section, key, defaultValue, new ConfigDescription(description, acceptableValues, tag));
        }
    }
}
