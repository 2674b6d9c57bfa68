/*
 * Stand-in for Jotunn's items: ItemConfig, CraftingStations.GetInternalName, CustomItem (a clone of
 * a game item with its name, description and a recipe built from the config), CustomRecipe, and
 * ItemManager, which puts added items into ObjectDB and ZNetScene (their recipes into
 * ObjectDB.m_recipes) and raises OnItemsRegistered when the host says the item database is ready.
 */
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        internal readonly List<(string Item, int Amount, int AmountPerLevel)> Requirements = new List<(string, int, int)>();

        public void AddRequirement(string item, int amount, int amountPerLevel = 0) => Requirements.Add((item, amount, amountPerLevel));
    }

    public static class CraftingStations
    {
        private static readonly Dictionary<string, string> Internal = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            { "Workbench", "piece_workbench" }, { "Forge", "forge" }, { "Stonecutter", "piece_stonecutter" },
            { "Cauldron", "piece_cauldron" }, { "ArtisanTable", "piece_artisanstation" }, { "BlackForge", "blackforge" },
            { "GaldrTable", "piece_magetable" }, { "MeadKetill", "piece_MeadCauldron" }, { "FoodPreparationTable", "piece_preptable" },
        };

        public static string GetInternalName(string name) => name != null && Internal.TryGetValue(name, out string internalName) ? internalName : name;
    }
}

namespace Jotunn.Entities
{
    public class CustomRecipe
    {
        public Recipe Recipe { get; set; }
        public CustomRecipe(Recipe recipe) => Recipe = recipe;
    }

    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomRecipe Recipe { get; set; }

        public CustomItem(string name, string basePrefabName, ItemConfig config)
        {
            ItemPrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            if (ItemPrefab == null) return;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            if (config.Name != null) ItemDrop.m_itemData.m_shared.m_name = config.Name;
            if (config.Description != null) ItemDrop.m_itemData.m_shared.m_description = config.Description;
            Recipe = new CustomRecipe(BuildRecipe(name, config));
        }

        private Recipe BuildRecipe(string name, ItemConfig config)
        {
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + name;
            recipe.m_item = ItemDrop;
            recipe.m_minStationLevel = config.MinStationLevel;
            GameObject station = string.IsNullOrEmpty(config.CraftingStation) ? null : ZNetScene.instance.GetPrefab(config.CraftingStation);
            recipe.m_craftingStation = station != null ? station.GetComponent<CraftingStation>() : null;
            var resources = new List<Piece.Requirement>();
            foreach (var (item, amount, perLevel) in config.Requirements)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    System.Console.Out.WriteLine($"[Warning:Jotunn] Recipe_{name}: item '{item}' not found, requirement skipped.");
                    continue;
                }
                resources.Add(new Piece.Requirement { m_resItem = drop, m_amount = amount, m_amountPerLevel = perLevel, m_recover = true });
            }
            recipe.m_resources = resources.ToArray();
            return recipe;
        }
    }
}

namespace Jotunn.Managers
{
    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        public static event System.Action OnItemsRegistered;

        private readonly List<CustomItem> _pending = new List<CustomItem>();

        /// <summary>
        /// Adding the same item a second time still returns true here, while Jotunn's AddItem
        /// returns false for an item that was already added.
        /// </summary>
        public bool AddItem(CustomItem item)
        {
            if (item?.ItemPrefab == null) return false;
            if (ObjectDB.instance != null) Register(item);
            else _pending.Add(item);
            return true;
        }

        /// <summary>Host entry: registers items added before ObjectDB existed, then raises OnItemsRegistered.</summary>
        public void RaiseItemsRegistered()
        {
            foreach (CustomItem item in _pending) Register(item);
            _pending.Clear();
            // Here OnItemsRegistered is raised only when the host calls RaiseItemsRegistered,
            // while Jotunn raises it from its own hook once the game's item database has loaded.
            OnItemsRegistered?.Invoke();
        }

        private static void Register(CustomItem item)
        {
            if (!ObjectDB.instance.m_items.Contains(item.ItemPrefab)) ObjectDB.instance.m_items.Add(item.ItemPrefab);
            PrefabManager.Instance.AddPrefab(item.ItemPrefab);
            Recipe recipe = item.Recipe?.Recipe;
            if (recipe != null && !ObjectDB.instance.m_recipes.Contains(recipe)) ObjectDB.instance.m_recipes.Add(recipe);
        }
    }
}
