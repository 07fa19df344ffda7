/*
 * Checks that the plug-in starts inert when given a minimal game world, and that it refuses a
 * crystal mesh that differs from the verified one. In the first test, start-up logs an unavailable
 * marker and registration adds no item. Stepping frames and destroying the plug-in afterwards must
 * add no log lines and no exceptions. In the second test, the item is initialized with a built
 * contract, and registration then logs the mesh mismatch and adds neither an item nor a recipe.
 * Each test builds the world before starting the plug-in.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using ObtaTec;
using UnityEngine;
using Xunit;

public class PluginTests : HostTest
{
    /// <summary>Starts the plug-in as the start program does; on the placeholders its Awake fails safely.</summary>
    internal static GameObject StartPlugin()
    {
        return Chainloader.StartPlugin(typeof(ObtaTec.Plugin));
    }

    /// <summary>
    /// Builds an ObjectDB holding one crystal battleaxe prefab with 80 slash and 200 durability,
    /// whose mesh comes from Build.Mesh. Assert.Single later shows that registration added nothing
    /// to this list.
    /// </summary>
    static ObjectDB World()
    {
        ObjectDB db = new GameObject("_GameMain").AddComponent<ObjectDB>();
        var crystal = new GameObject("BattleaxeCrystal");
        ItemDrop drop = crystal.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_damages.m_slash = 80f;
        drop.m_itemData.m_shared.m_maxDurability = 200f;
        Build.Attach(crystal, Build.Mesh(1110, 600));
        db.m_items.Add(crystal);
        return db;
    }

    [Fact]
    public void StartsSafelyDisabledOnThePlaceholders()
    {
        ObjectDB db = World();
        GameObject plugin = StartPlugin();
        Assert.Contains("CHAOS_ADDON_SAFELY_UNAVAILABLE", Log("Chaos Battleaxe"));
        PrefabManager.RaiseVanillaPrefabsAvailable();
        ItemManager.Instance.RegisterItems(db, false);
        Assert.Null(PrefabManager.Instance.GetPrefab(JesterItem.ItemId));
        Assert.Single(db.m_items);
        // Takes a snapshot of the log so that the 90 frame steps and the teardown can be shown to
        // write nothing new.
        string before = Log("Chaos Battleaxe");
        for (int i = 0; i < 90; i++) StandIn.Engine.Step();
        UnityEngine.Object.Destroy(plugin);
        StandIn.Engine.EndOfFrame();
        Assert.Equal(before, Log("Chaos Battleaxe"));
        Assert.DoesNotContain(Debug.Lines, l => l.Contains("Exception"));
    }

    [Fact]
    public void RegisterRefusesAStockCrystalMeshThatIsNotTheVerifiedOne()
    {
        ObjectDB db = World();
        GameObject plugin = StartPlugin();
        Mesh weapon = Build.WeaponMesh(), auraMesh = Build.AuraMesh();
        AssetContract contract = Build.Contract(weapon, auraMesh);
        var visual = new GameObject(AssetContract.VisualPrefab);
        visual.AddComponent<MeshFilter>().sharedMesh = weapon;
        visual.AddComponent<MeshRenderer>();
        GameObject aura = Build.Aura(auraMesh);
        // Initialize throws on an icon whose name is not the contract's icon name, then succeeds
        // with the matching icon.
        Assert.Throws<InvalidOperationException>(() => JesterItem.Initialize(visual, new Sprite("OtherIcon"), contract, aura));
        JesterItem.Initialize(visual, new Sprite(AssetContract.IconName), contract, aura);
        // The try/finally runs Shutdown and the immediate destroy even when an assertion fails, so
        // a later test does not start with the item already initialized.
        try
        {
            // A second Initialize throws, so initialization can only happen once until Shutdown.
            Assert.Throws<InvalidOperationException>(() => JesterItem.Initialize(visual, new Sprite(AssetContract.IconName), contract, aura));
            PrefabManager.RaiseVanillaPrefabsAvailable();
            ItemManager.Instance.RegisterItems(db, false);
            Assert.Contains("CHAOS_ITEM_UNAVAILABLE", Log("Chaos Battleaxe"));
            // The crystal mesh from World does not match the verified identity, so registration
            // stops before any item or recipe is added.
            Assert.Contains("Installed native Crystal source mesh identity differs", Log("Chaos Battleaxe"));
            Assert.Single(db.m_items);
            Assert.Empty(db.m_recipes);
            Assert.DoesNotContain("CHAOS_RECIPE", Log("Chaos Battleaxe"));
        }
        finally { JesterItem.Shutdown(); UnityEngine.Object.DestroyImmediate(plugin); }
    }
}
