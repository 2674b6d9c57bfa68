/*
 * Starts the add-on and holds its settings. Awake runs in a fixed order: Log.Init first so that
 * later steps can log, then PluginConfig.Bind, localization, and registration of the item and both
 * prefabs, with the Harmony patches applied last. Each frame, Update advances mana, casting and
 * the menu, each through its own Log.Guard call, so a failing subsystem does not stop the others.
 * FixedUpdate steps body blocking only while BodyBlocker reports any. PluginConfig binds synced
 * and local entries and keeps a derived prefab-to-mana table; it rebuilds that table and raises
 * Changed whenever a setting changes locally or arrives from the server.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using ManaShield.Shield;
using ManaShield.UI;
using UnityEngine;

namespace ManaShield
{
    /// <summary>
    /// Through these Jotunn attributes, clients and server must both run the add-on with matching
    /// major and minor versions, for example 1.6.x with 1.6.y but not with 1.5.x. The guilds add-on
    /// is optional.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(GuildBridge.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.IfOnServer)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "ValvoVex.ManaShield";
        public const string PluginName = "Mana Shield";
        public const string PluginVersion = "1.6.0";

        /// <summary>
        /// Assigned at the start of Awake, and null before that.
        /// </summary>
        internal static Plugin Instance { get; private set; }

        /// <summary>
        /// The Harmony id equals the plugin GUID, so UnpatchSelf in OnDestroy removes only this
        /// add-on's patches.
        /// </summary>
        private readonly Harmony _harmony = new Harmony(PluginGuid);

        private void Awake()
        {
            Instance = this;
            Log.Init(Logger);
            PluginConfig.Bind(Config);
            AddLocalization();
            ManaShieldItem.Register();
            BubblePrefab.Register();
            DiskPrefab.Register();
            // PatchAll applies every class in this assembly that carries Harmony attributes.
            _harmony.PatchAll(typeof(Plugin).Assembly);
        }

        private void Start()
        {
            // Start runs after Awake, so Describe reads bound entries. At this point they hold
            // local values; a later server sync logs its own summary in the handler set up in
            // Bind.
            Log.Info($"{PluginName} {PluginVersion} loaded (Valheim {Version.CurrentVersion}, network {Version.m_networkVersion}). Config: {PluginConfig.Describe()}");
        }

        private void Update()
        {
            // The delta is read once, so mana and casting advance by the same step; both lambdas
            // capture it.
            float dt = Time.deltaTime;
            Log.Guard("Mana.Update", () => Mana.Update(dt));
            Log.Guard("Casting.Update", () => Casting.Update(dt));
            Log.Guard("ShieldMenu.Update", ShieldMenu.Update);
        }

        private void FixedUpdate()
        {
            // On physics steps with no blocker, this check skips both the guarded call and the
            // delegate it would allocate.
            if (BodyBlocker.Any)
            {
                Log.Guard("BodyBlocker.StepPhysicsObjects", BodyBlocker.StepPhysicsObjects);
            }
        }

        private void OnDestroy()
        {
            _harmony.UnpatchSelf();
        }

        private static void AddLocalization()
        {
            // AddTranslation takes the language name by ref, hence the local variable. In the
            // values, $1 and $2 are placeholders that the game's localization fills with
            // arguments, so "+$1 Mana" given 12 reads "+12 Mana".
            CustomLocalization loc = LocalizationManager.Instance.GetLocalization();
            string english = "English";
            loc.AddTranslation(ref english, new System.Collections.Generic.Dictionary<string, string>
            {
                { "item_ds_manashield", PluginName },
                { "item_ds_manashield_desc", "A staff that holds a Shield Generator's light. Shoot a blue shard of ice to raise a wall of force where it lands, or raise the staff (secondary attack) to call a bubble around you; both feed on your mana as they stop attacks. Use either again to let that shield go." },
                { "item_ds_ms_manabonus", "+$1 Mana" },
                { "item_ds_ms_sizes", "Force wall: $1 m across\nBubble: $2 m across" },
                { "msg_ds_ms_nomana", "Not enough mana." },
                { "msg_ds_ms_off", "Your shield fades." },
                { "msg_ds_ms_collapsed", "Your shield collapses." },
                { "hud_ds_ms_mana", "Mana" },
                { "ds_ms_menu_meters", "$1 m" },
                { "ds_ms_menu_max", "Size: Max ($1, follows the staff's level)" },
                { "ds_ms_menu_maxshort", "MAX" },
                { "ds_ms_menu_size", "Size: $1" },
                { "ds_ms_menu_nextcast", "(for your next shield)" },
                { "ds_ms_menu_walk_on", "Walk-through: ON for $1" },
                { "ds_ms_menu_walk_off", "Walk-through: OFF" },
                { "ds_ms_menu_who_guild", "you and your guild" },
                { "ds_ms_menu_who_all", "every player" },
                { "ds_ms_menu_who_self", "you (no guild)" },
                { "ds_ms_menu_turn_on", "click to turn on" },
                { "ds_ms_menu_turn_off", "click to turn off" },
                { "ds_ms_menu_on", "ON" },
                { "ds_ms_menu_off", "OFF" },
            });
        }
    }

    /// <summary>
    /// A static holder for every setting. All properties stay null until Bind runs, which is why
    /// RefreshManaTable and ManaShieldApi.MinManaToCast check them for null first.
    /// </summary>
    internal static class PluginConfig
    {
        // Synced (item, shield, mana) and local-only (HUD, debug) entries.
        private const string ItemSection = "1 - Item";
        /// <summary>
        /// The numeric prefixes keep the sections in this order in the saved file, because BepInEx
        /// writes sections sorted by name.
        /// </summary>
        private const string ShieldSection = "2 - Shield";
        private const string ManaSection = "3 - Mana";
        private const string HudSection = "4 - HUD";
        private const string DebugSection = "9 - Debug";

        public static ConfigEntry<string> CraftingStation { get; private set; }
        public static ConfigEntry<int> StationLevel { get; private set; }
        public static ConfigEntry<string> Requirements { get; private set; }
        public static ConfigEntry<string> UpgradeRequirements { get; private set; }
        public static ConfigEntry<float> StaffMana { get; private set; }
        public static ConfigEntry<float> ManaPerLevel { get; private set; }
        public static ConfigEntry<string> ExtraManaItems { get; private set; }
        public static ConfigEntry<float> BubbleDiameter { get; private set; }
        public static ConfigEntry<float> DiameterPerLevel { get; private set; }
        public static ConfigEntry<float> DamagePerMana { get; private set; }
        public static ConfigEntry<Core.ShieldMode> ShieldMode { get; private set; }
        public static ConfigEntry<float> DiskDiameter { get; private set; }
        public static ConfigEntry<float> DiskExpandSeconds { get; private set; }
        public static ConfigEntry<bool> BlockBodies { get; private set; }
        public static ConfigEntry<bool> BlockMelee { get; private set; }
        public static ConfigEntry<float> RegenPerSecond { get; private set; }
        public static ConfigEntry<float> RegenDelay { get; private set; }
        public static ConfigEntry<float> MinManaToCast { get; private set; }
        public static ConfigEntry<float> BarOffsetY { get; private set; }
        public static ConfigEntry<float> BarPixelsPerMana { get; private set; }
        public static ConfigEntry<bool> DebugLogging { get; private set; }
        public static ConfigEntry<bool> DiskShowRim { get; private set; }
        public static ConfigEntry<bool> DiskShowFill { get; private set; }

        /// <summary>Raised (on the caller's thread) after any of these entries changes or syncs.</summary>
        public static event Action Changed;

        public static void Bind(ConfigFile config)
        {
            // Saving on every set is turned off while binding, so the file is written once by
            // config.Save below instead of once per entry. The caller's setting is restored
            // afterwards.
            bool saveOnSet = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;

            // BindConfig is a Jotunn extension. With synced: true, the server's value overrides
            // the client's. With synced: false, the HUD and debug entries stay per machine. The
            // order value sets an entry's position within its section.
            CraftingStation = config.BindConfig(ItemSection, "CraftingStation", "GaldrTable",
                "Crafting station for the Mana Shield: Workbench, Forge, Stonecutter, Cauldron, ArtisanTable, BlackForge, GaldrTable, MeadKetill, FoodPreparationTable, a station prefab name (piece_magetable), or None (craft by hand).",
                synced: true, order: 5);
            // AcceptableValueRange makes BepInEx clamp values that fall outside the range, so
            // StationLevel 15 in the file reads as 10.
            StationLevel = config.BindConfig(ItemSection, "StationLevel", 1,
                "Station level needed.", synced: true, order: 4, acceptableValues: new AcceptableValueRange<int>(1, 10));
            Requirements = config.BindConfig(ItemSection, "Requirements", "Bronze:5,ShieldCore:1",
                "Materials, as Prefab:amount, comma-separated.", synced: true, order: 3);
            UpgradeRequirements = config.BindConfig(ItemSection, "UpgradeRequirements", "Bronze:5,ShieldCore:1",
                "Materials per upgrade level, as Prefab:amount, comma-separated. The game scales them: x1 for level 2, x2 for level 3, x4 for level 4, x4.5 for level 5 (rounded down), and each level needs the station one level higher (level 5: station level StationLevel + 4).",
                synced: true, order: 3);
            StaffMana = config.BindConfig(ItemSection, "StaffMana", 10f,
                "Max mana the Mana Shield staff gives (at level 1) while it is anywhere in your inventory. Other Mana Shield staffs add nothing; the best one counts.",
                synced: true, order: 2, acceptableValues: new AcceptableValueRange<float>(0f, 10000f));
            ManaPerLevel = config.BindConfig(ItemSection, "ManaPerLevel", 2f,
                "Extra max mana for each staff level above 1 (10/12/14/16/18 by default).",
                synced: true, order: 2, acceptableValues: new AcceptableValueRange<float>(0f, 10000f));
            ExtraManaItems = config.BindConfig(ItemSection, "ExtraManaItems", "",
                "Other items that give max mana while carried, as Prefab:mana, comma-separated (for example HelmetMage:5). Each item type counts once, however many you carry.",
                synced: true, order: 1);

            BubbleDiameter = config.BindConfig(ShieldSection, "BubbleDiameter", 5f,
                "Diameter in metres of the bubble from a level 1 staff. (Replaces 0.8.0's Radius setting.)",
                synced: true, order: 5, acceptableValues: new AcceptableValueRange<float>(1f, 100f));
            DiameterPerLevel = config.BindConfig(ShieldSection, "DiameterPerLevel", 5f,
                "Extra diameter in metres, for both the bubble and the disk, for each staff level above 1 (5/10/15/20/25 m by default).",
                synced: true, order: 4, acceptableValues: new AcceptableValueRange<float>(0f, 50f));
            DamagePerMana = config.BindConfig(ShieldSection, "DamagePerMana", 100f,
                "Damage the bubble absorbs for each point of the caster's mana (vanilla Shield Generator: 100 damage per fuel).",
                synced: true, order: 3, acceptableValues: new AcceptableValueRange<float>(1f, 100000f));
            ShieldMode = config.BindConfig(ShieldSection, "ShieldMode", Core.ShieldMode.Stationary,
                "Stationary: the bubble stays where you cast it. Mobile: it follows you.",
                synced: true, order: 2);
            DiskDiameter = config.BindConfig(ShieldSection, "DiskDiameter", 5f,
                "Diameter in metres of the disk force field from a level 1 staff (the primary attack's blue ice shard makes it where it lands).",
                synced: true, order: 1, acceptableValues: new AcceptableValueRange<float>(1f, 100f));
            DiskExpandSeconds = config.BindConfig(ShieldSection, "DiskExpandSeconds", 0.3f,
                "Seconds the disk takes to grow from small to full size when it appears (its blocking area grows with it). 0 = instant.",
                synced: true, order: 0, acceptableValues: new AcceptableValueRange<float>(0f, 5f));
            BlockBodies = config.BindConfig(ShieldSection, "BlockBodies", true,
                "One-way walls for bodies: players (the caster too), creatures, falling logs, carts and boats can leave a bubble (or the disk's shooter side) but can't get in from outside. Touching costs no mana; a log hitting a shield drains mana from its impact damage.",
                synced: true, order: -1);
            BlockMelee = config.BindConfig(ShieldSection, "BlockMelee", true,
                "Melee hits from outside a shield on someone or something inside it are stopped; their damage drains mana like a projectile's.",
                synced: true, order: -2);

            RegenPerSecond = config.BindConfig(ManaSection, "RegenPerSecond", 0.2f,
                "Mana regenerated per second while you have no shield up (0.2 refills 10 mana in about 50 s).",
                synced: true, order: 3, acceptableValues: new AcceptableValueRange<float>(0f, 1000f));
            RegenDelay = config.BindConfig(ManaSection, "RegenDelay", 2f,
                "Seconds after your shield goes down (or you lose mana) before mana starts regenerating.",
                synced: true, order: 2, acceptableValues: new AcceptableValueRange<float>(0f, 600f));
            MinManaToCast = config.BindConfig(ManaSection, "MinManaToCast", 5f,
                "Mana you need to cast the shield. Casting itself is free: only damage the bubble absorbs uses mana.",
                synced: true, order: 1, acceptableValues: new AcceptableValueRange<float>(0f, 10000f));

            BarOffsetY = config.BindConfig(HudSection, "BarOffsetY", 34f,
                "Pixels the mana bar sits above the eitr bar. Local only.",
                synced: false, order: 2, acceptableValues: new AcceptableValueRange<float>(-1000f, 1000f));
            BarPixelsPerMana = config.BindConfig(HudSection, "BarPixelsPerMana", 8f,
                "Width of the mana bar per point of max mana, in pixels (vanilla eitr uses 1.28). Local only.",
                synced: false, order: 1, acceptableValues: new AcceptableValueRange<float>(0.5f, 100f));

            DebugLogging = config.BindConfig(DebugSection, "DebugLogging", false,
                "Verbose logging for testing. Local only.", synced: false);

            DiskShowRim = config.BindConfig(DebugSection, "DiskShowRim", true,
                "Draw the disk's glowing cyan rim (for testing its look). Local only.", synced: false);
            DiskShowFill = config.BindConfig(DebugSection, "DiskShowFill", true,
                "Draw the disk's faint blue fill (for testing its look). Local only.", synced: false);

            // One write covers every entry, including entries that the existing file did not yet
            // contain.
            config.Save();
            config.SaveOnConfigSet = saveOnSet;

            // Reads the entry on every call, so toggling DebugLogging takes effect without a
            // restart.
            Log.DebugEnabled = () => DebugLogging != null && DebugLogging.Value;
            // Builds ManaTable once at startup, before any change event fires. This is also where
            // API items registered before Bind are folded in.
            RefreshDerived();

            // SettingChanged fires for local edits, and the synchronization event covers values
            // pushed from the server, so both paths rebuild the table and raise Changed.
            config.SettingChanged += (_, __) => RaiseChanged();
            SynchronizationManager.OnConfigurationSynchronized += (_, args) =>
            {
                // InitialSynchronization marks the first server push on connect, as opposed to
                // later updates.
                Log.Info(args.InitialSynchronization ? $"Received server config: {Describe()}" : $"Server config updated: {Describe()}");
                RaiseChanged();
            };
        }

        public static string Describe()
        {
            // Reads every entry's Value, so it throws a NullReferenceException if called before
            // Bind.
            return $"station={CraftingStation.Value}/{StationLevel.Value}, req={Requirements.Value}, upgrade={UpgradeRequirements.Value}, staffMana={StaffMana.Value:0.#}+{ManaPerLevel.Value:0.#}/level, extra='{ExtraManaItems.Value}', " +
                $"bubble={BubbleDiameter.Value:0.#}m, perLevel={DiameterPerLevel.Value:0.#}m, mode={ShieldMode.Value}, disk={DiskDiameter.Value:0.#}m/{DiskExpandSeconds.Value:0.##}s, damagePerMana={DamagePerMana.Value:0.#}, blockBodies={BlockBodies.Value}, blockMelee={BlockMelee.Value}, minMana={MinManaToCast.Value:0.#}, " +
                $"regen={RegenPerSecond.Value:0.##}/s after {RegenDelay.Value:0.#}s, debug={DebugLogging.Value}";
        }

        // Derived balance values; the per-level scaling lives in Core.ManaMath.ForLevel.

        public static float BubbleDiameterFor(int level) => Core.ManaMath.ForLevel(BubbleDiameter.Value, DiameterPerLevel.Value, level);

        /// <summary>
        /// The disk shares DiameterPerLevel with the bubble, so raising that value grows both
        /// shields.
        /// </summary>
        public static float DiskDiameterFor(int level) => Core.ManaMath.ForLevel(DiskDiameter.Value, DiameterPerLevel.Value, level);

        /// <summary>
        /// Scales with the staff level. ManaTable, by contrast, is given only the base StaffMana
        /// for the staff entry.
        /// </summary>
        public static float StaffManaFor(int level) => Core.ManaMath.ForLevel(StaffMana.Value, ManaPerLevel.Value, level);

        /// <summary>
        /// Prefab to mana table: the staff, then the configured extras and the items
        /// registered through the API.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, float> ManaTable { get; private set; } = new System.Collections.Generic.Dictionary<string, float>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Rebuilds from scratch on each call. Parse warnings are logged every time, so a bad
        /// ExtraManaItems entry is reported again on each settings change. API items are appended
        /// after the configured extras, and BonusTable then builds the table under the staff prefab
        /// name with the base StaffMana.
        /// </summary>
        private static void RefreshDerived()
        {
            var warnings = new System.Collections.Generic.List<string>();
            // The parser reports bad entries into warnings.
            var extras = Core.ConfigParsing.ParseManaBonuses(ExtraManaItems.Value, warnings);
            foreach (string warning in warnings)
            {
                Log.Warning($"ExtraManaItems: {warning}");
            }
            extras.AddRange(ManaShieldApi.RegisteredItems);
            ManaTable = Core.ManaMath.BonusTable("ManaShield", StaffMana.Value, extras);
        }

        internal static void RefreshManaTable()
        {
            // Both entries exist only after Bind. Before that the call is skipped, and the
            // RefreshDerived call inside Bind picks up the registrations.
            if (ExtraManaItems != null && StaffMana != null)
            {
                RefreshDerived();
            }
        }

        private static void RaiseChanged()
        {
            // The try keeps a parse failure or a throwing subscriber from escaping into the
            // BepInEx or Jotunn event dispatch. Changed is raised only after the rebuild, so
            // subscribers already see the new ManaTable.
            try
            {
                RefreshDerived();
                Changed?.Invoke();
            }
            catch (Exception e)
            {
                Log.Error($"Config change handler failed: {e}");
            }
        }
    }
}
