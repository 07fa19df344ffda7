// Stand-in for Jotunn's CustomItem and CustomRecipe (Jotunn.dll, Jotunn.Entities). A CustomItem is a copy of its base
// prefab under the new name, made by Object.Instantiate under Jotunn's inactive prefab container; with an ItemConfig
// the config's Name and Description go into the copy's shared data. A missing base leaves ItemPrefab null.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public CustomItem(string name, string basePrefabName)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab ? ItemPrefab.GetComponent<ItemDrop>() : null;
        }

        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig) : this(name, basePrefabName)
        {
            if (itemConfig == null || !ItemDrop || ItemDrop.m_itemData == null || ItemDrop.m_itemData.m_shared == null) return;
            if (itemConfig.Name != null) ItemDrop.m_itemData.m_shared.m_name = itemConfig.Name;
            if (itemConfig.Description != null) ItemDrop.m_itemData.m_shared.m_description = itemConfig.Description;
        }

        public GameObject ItemPrefab { get; set; }
        public ItemDrop ItemDrop { get; set; }
        public CustomRecipe Recipe { get; set; }
    }

    public class CustomRecipe
    {
        public CustomRecipe(Recipe recipe, bool fixReference, bool fixRequirementReferences)
        {
            Recipe = recipe;
        }

        public Recipe Recipe { get; set; }
    }
}
