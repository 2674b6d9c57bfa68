/*
 * Stand-in for Jotunn's plug-in surface: Main.ModGuid, the NetworkCompatibility and
 * SynchronizationMode attributes (recorded only: one peer plays server and client), and the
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
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }
    public enum AdminOnlyStrictness { IfOnServer, Always }

    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : System.Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion)
        {
            EnforceModOnClients = enforceMod;
            EnforceSameVersion = enforceVersion;
        }
    }

    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class SynchronizationModeAttribute : System.Attribute
    {
        public AdminOnlyStrictness EnforceAdminOnly { get; }
        public SynchronizationModeAttribute(AdminOnlyStrictness enforceAdminOnly) => EnforceAdminOnly = enforceAdminOnly;
    }
}

namespace Jotunn.Configs
{
    /// <summary>The tag BindConfig puts on an entry: synced (admin only) and its order in its section.</summary>
    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
        public int? Order;
    }
}

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        public static ConfigEntry<T> BindConfig<T>(this ConfigFile config, string section, string key, T defaultValue, string description,
            bool synced = true, int order = 0, AcceptableValueBase acceptableValues = null)
        {
            var tag = new ConfigurationManagerAttributes { IsAdminOnly = synced, Order = order };
            return config.Bind(section, key, defaultValue, new ConfigDescription(description, acceptableValues, tag));
        }
    }
}
