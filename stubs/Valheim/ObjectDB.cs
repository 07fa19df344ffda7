// Stand-in for Valheim's ObjectDB, Recipe, Piece.Requirement and CraftingStation (assembly_valheim): the item and
// recipe database the plug-ins read. ObjectDB.instance is set in Awake, as in the game; GetItemPrefab finds an item
// by its prefab name.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake()
    {
        instance = this;
    }

    /// <summary>The first live item prefab of that name, or null.</summary>
    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject item in m_items)
            if (item && item.name == name) return item;
        return null;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public float m_qualityResultAmountMultiplier = 1f;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public bool m_noCraftOnlyUpgrade;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_extraAmountOnlyOneIngredient;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;
    }
}

/// <summary>A crafting station; the plug-ins only refer to it and read its name.</summary>
public class CraftingStation : MonoBehaviour
{
}
