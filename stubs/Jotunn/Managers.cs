// Stand-in for Jotunn's PrefabManager and ItemManager (Jotunn.dll, Jotunn.Managers): the prefabs Jotunn made, the
// items added to it and its events. What the game and Jotunn do on their own is host side here:
// PrefabManager.RaiseVanillaPrefabsAvailable() raises OnVanillaPrefabsAvailable; ItemManager.RegisterItems(db, fejd)
// puts the added items and their recipes into an ObjectDB and raises OnItemsRegisteredFejd (fejd) or
// OnItemsRegistered; Reset() on either drops its instance, what it holds and its event handlers.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static PrefabManager instance;
        private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        private GameObject container;

        public static PrefabManager Instance { get { return instance ?? (instance = new PrefabManager()); } }

        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>A prefab Jotunn made of that name, else the item of that name in ObjectDB.instance, else null.</summary>
        public GameObject GetPrefab(string name)
        {
            if (name != null && prefabs.TryGetValue(name, out GameObject own) && own) return own;
            return ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        }

        /// <summary>
        /// A copy of the prefab named name, kept under an inactive container (so its scripts do not wake) and
        /// listed among Jotunn's prefabs unless one of that name is already listed; null when the base is missing.
        /// </summary>
        internal GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (!source) return null;
            if (!container)
            {
                container = new GameObject("PrefabContainer");
                container.SetActive(false);
            }
            GameObject clone = UnityEngine.Object.Instantiate(source, container.transform);
            clone.name = name;
            if (!(prefabs.TryGetValue(name, out GameObject listed) && listed)) prefabs[name] = clone;
            return clone;
        }

        /// <summary>Host side: the game's vanilla prefabs are loaded.</summary>
        public static void RaiseVanillaPrefabsAvailable() { Events.Raise(OnVanillaPrefabsAvailable, nameof(OnVanillaPrefabsAvailable)); }

        /// <summary>Host side: forgets the instance, destroys the prefabs it made and drops the event handlers.</summary>
        public static void Reset()
        {
            if (instance != null && instance.container) UnityEngine.Object.DestroyImmediate(instance.container);
            instance = null;
            OnVanillaPrefabsAvailable = null;
        }
    }

    public class ItemManager
    {
        private static ItemManager instance;
        private readonly List<CustomItem> items = new List<CustomItem>();
        private readonly HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);

        public static ItemManager Instance { get { return instance ?? (instance = new ItemManager()); } }

        public static event Action OnItemsRegistered;
        public static event Action OnItemsRegisteredFejd;

        /// <summary>Refuses a null item, one without a prefab or ItemDrop, and an id (prefab name) already added.</summary>
        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || !customItem.ItemPrefab || !customItem.ItemDrop) return false;
            if (!ids.Add(customItem.ItemPrefab.name)) return false;
            items.Add(customItem);
            return true;
        }

        /// <summary>
        /// Host side: puts each added item's prefab into db.m_items and its recipe into db.m_recipes (each once), then
        /// raises OnItemsRegisteredFejd for the main menu's ObjectDB (fejd) or OnItemsRegistered for the world's.
        /// </summary>
        public void RegisterItems(ObjectDB db, bool fejd)
        {
            foreach (CustomItem item in items)
            {
                if (item.ItemPrefab && !db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
                Recipe recipe = item.Recipe != null ? item.Recipe.Recipe : null;
                if (recipe && !db.m_recipes.Contains(recipe)) db.m_recipes.Add(recipe);
            }
            if (fejd) Events.Raise(OnItemsRegisteredFejd, nameof(OnItemsRegisteredFejd));
            else Events.Raise(OnItemsRegistered, nameof(OnItemsRegistered));
        }

        /// <summary>Host side: forgets the instance and its items and drops the event handlers.</summary>
        public static void Reset()
        {
            instance = null;
            OnItemsRegistered = null;
            OnItemsRegisteredFejd = null;
        }
    }

    /// <summary>Calls each handler on its own, so one that throws is logged and the rest still run, as Jotunn does.</summary>
    internal static class Events
    {
        internal static void Raise(Action handlers, string name)
        {
            if (handlers == null) return;
            foreach (Action handler in handlers.GetInvocationList())
            {
                try { handler(); }
                catch (Exception e) { Debug.LogWarning("Exception thrown at event " + name + ": " + e); }
            }
        }
    }
}
