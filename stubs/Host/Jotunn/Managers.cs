/*
 * Stand-in for Jotunn's LocalizationManager (translations; English goes into the game's
 * Localization), SynchronizationManager (a server push sets the synced entries of the loaded
 * plug-ins and raises OnConfigurationSynchronized) and RenderManager (a renderer: here a blank sprite).
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        // Only English is shown here: it goes into the game's Localization.
        public void AddTranslation(ref string language, Dictionary<string, string> translations)
        {
            if (language != "English") return;
            foreach (var pair in translations) Localization.instance.AddWord(pair.Key, pair.Value);
        }
    }
}

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization _localization = new CustomLocalization();

        public CustomLocalization GetLocalization() => _localization;
    }

    public class ConfigurationSynchronizationEventArgs : System.EventArgs
    {
        public bool InitialSynchronization { get; }
        public ConfigurationSynchronizationEventArgs(bool initial) => InitialSynchronization = initial;
    }

    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();
        public static event System.EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        private bool _synchronized;

        /// <summary>
        /// Host entry for a server push: sets each synced entry of the loaded plug-ins by key (text
        /// converted and clamped as from the file, not saved to the local file), then raises
        /// OnConfigurationSynchronized (initial the first time).
        /// </summary>
        public void ApplyServerValues(IEnumerable<KeyValuePair<string, string>> keyValues)
        {
            var configs = Chainloader.PluginInfos.Values.Where(p => p.Instance != null).Select(p => p.Instance.Config).ToList();
            foreach (var pair in keyValues)
            {
                bool found = false;
                foreach (ConfigFile config in configs)
                {
                    ConfigEntryBase entry = config.Find(pair.Key);
                    if (entry == null || !entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly == true)) continue;
                    bool save = config.SaveOnConfigSet;
                    config.SaveOnConfigSet = false;
                    entry.SetSerializedValue(pair.Value);
                    config.SaveOnConfigSet = save;
                    found = true;
                }
                if (!found) System.Console.Out.WriteLine($"[Warning:Jotunn] No synced setting '{pair.Key}'.");
            }
            bool initial = !_synchronized;
            _synchronized = true;
            OnConfigurationSynchronized?.Invoke(this, new ConfigurationSynchronizationEventArgs(initial));
        }
    }

    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);

        public Sprite Render(GameObject target, Quaternion rotation)
        {
            var texture = new Texture2D(128, 128);
            return Sprite.Create(texture, new Rect(0f, 0f, 128f, 128f), new Vector2(0.5f, 0.5f));
        }
    }
}
