/*
 * Stand-in for the game's items and crafting: ItemDrop with ItemData and its SharedData, Inventory,
 * ObjectDB (item prefabs and recipes), Recipe, Piece with Piece.Requirement, CraftingStation and
 * StatusEffect.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Items follow a template model: an ItemDrop prefab holds one ItemData, and Inventory.AddItem
/// clones it. Each carried item therefore has its own quality and custom data, while all copies of
/// a prefab share one SharedData, and GetRecipe matches on that shared name. Inventory here is a
/// bare list with no slots or capacity, unlike the game's, which places items on a grid.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [System.Serializable]
    public class ItemData
    {
        public enum AnimationState { Staves = 4 }

        public SharedData m_shared = new SharedData();
        public int m_quality = 1;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        [System.NonSerialized] public GameObject m_dropPrefab;

        /// <summary>A copy sharing m_shared, with its own custom data.</summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = m_customData != null ? new Dictionary<string, string>(m_customData) : new Dictionary<string, string>();
            return copy;
        }

        [System.Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public bool m_useDurability;
            public bool m_canBeReparied;
            public HitData.DamageTypes m_damages;
            public StatusEffect m_attackStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_consumeStatusEffect;
            public float m_eitrRegenModifier;
            public AnimationState m_animationState;
            public EffectList m_startEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
            public EffectList m_trailStartEffect = new EffectList();
            public EffectList m_holdStartEffect = new EffectList();
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    /// <summary>Adds one of the prefab's item at the given quality (clamped to 1..max quality); its
    /// m_shared is the prefab's shared data.</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int quality)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_quality = Mathf.Clamp(quality, 1, Mathf.Max(1, item.m_shared.m_maxQuality));
        item.m_dropPrefab = prefab;
        m_inventory.Add(item);
        return item;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject item in m_items)
            if (item != null && item.name == name) return item;
        return null;
    }

    /// <summary>The recipe that makes an item with the same shared name.</summary>
    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        foreach (Recipe r in m_recipes)
            if (r != null && r.m_item != null && item?.m_shared != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name) return r;
        return null;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    [System.Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}

public class CraftingStation : MonoBehaviour
{
}

public class StatusEffect : ScriptableObject
{
}
