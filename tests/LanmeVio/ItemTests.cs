/*
 * Builds a world of twelve vanilla armour pieces and CapeWolf with forge recipes, then checks the
 * Zalriro silver armour, body visibility and wolf cloak against it. ZalriroSilverItems and
 * ZalriroWolfCloakItems are started with Initialize, fed by
 * PrefabManager.RaiseVanillaPrefabsAvailable and ItemManager.RegisterItems in that order, and
 * stopped with Shutdown in finally. The silver tests compare each copy with its source by tier and
 * slot. The visibility test reads the body mesh's triangles after each Tick. The cloak tests check
 * the clone, its stats and recipe, and the refusal of an id that is already taken.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using LanmeVio;
using MagicaCloth2;
using UnityEngine;
using Xunit;
using static HitData;
using static LanmeVio.ZalriroSilverItems;

/// <summary>A stand-in world: the twelve vanilla pieces the silver armour copies, CapeWolf, and their recipes at a forge.</summary>
public static class ZalriroWorld
{
    /// <summary>
    /// This is the log source the tests read with Log(...) to find the silver armour's messages.
    /// </summary>
    public const string Logger = "SELVOLIN VLCE Author Support — Zalriro V5";
    /// <summary>
    /// The order gives the index tier * 3 + slot: four tiers of helmet, chest and legs, which the
    /// silver test relies on.
    /// </summary>
    public static readonly string[] Pieces = { "HelmetDrake", "ArmorWolfChest", "ArmorWolfLegs", "HelmetPadded", "ArmorPaddedCuirass", "ArmorPaddedGreaves",
        "HelmetCarapace", "ArmorCarapaceChest", "ArmorCarapaceLegs", "HelmetFlametal", "ArmorFlametalChest", "ArmorFlametalLegs" };

    public static DamageModPair Mod(DamageType type, DamageModifier modifier) { return new DamageModPair { m_type = type, m_modifier = modifier }; }

    public static ItemDrop.ItemData.SharedData Shared(this ObjectDB db, string name) { return db.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.m_shared; }

    /// <summary>Pieces differ in stats and recipe amounts; helmets carry a native Frost, CapeWolf one Frost modifier.</summary>
    public static ObjectDB Create()
    {
        ObjectDB db = new GameObject("_GameMain").AddComponent<ObjectDB>();
        CraftingStation forge = new GameObject("forge").AddComponent<CraftingStation>();
        ItemDrop silver = new GameObject("Silver").AddComponent<ItemDrop>();
        // Each piece gets the given armor, a weight of 10 + armor, and one recipe needing armor
        // silver plus 3 per level, so stats and amounts differ piece by piece.
        GameObject Add(string name, int armor, params DamageModPair[] modifiers)
        {
            var item = new GameObject(name).AddComponent<ItemDrop>();
            db.m_items.Add(item.gameObject);
            item.m_itemData.m_shared.m_armor = armor; item.m_itemData.m_shared.m_weight = 10 + armor;
            item.m_itemData.m_shared.m_damageModifiers.AddRange(modifiers);
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + name; recipe.m_item = item; recipe.m_craftingStation = forge; recipe.m_repairStation = forge;
            recipe.m_resources = new[] { new Piece.Requirement { m_resItem = silver, m_amount = armor, m_amountPerLevel = 3 } };
            db.m_recipes.Add(recipe);
            return item.gameObject;
        }
        DamageModPair pierce = Mod(DamageType.Pierce, DamageModifier.Resistant);
        // Armor runs from 1 to 12. i % 3 == 0 picks indices 0, 3, 6 and 9, the four helmets, which
        // get Frost Weak beside Pierce Resistant.
        for (int i = 0; i < Pieces.Length; i++)
            Add(Pieces[i], i + 1, i % 3 == 0 ? new[] { pierce, Mod(DamageType.Frost, DamageModifier.Weak) } : new[] { pierce });
        // Armor 20 also makes the CapeWolf recipe need 20 silver, the amount the cloak recipe is
        // checked against.
        GameObject cape = Add("CapeWolf", 20, Mod(DamageType.Frost, DamageModifier.Resistant));
        // attach_skin carries the cloth and skinned renderer that the cloak must drop; log carries
        // a plain MeshRenderer that it must keep.
        GameObject attach = Build.Child(cape, "attach_skin");
        attach.AddComponent<MagicaCloth>();
        attach.AddComponent<SkinnedMeshRenderer>();
        Build.Child(cape, "log").AddComponent<MeshRenderer>();
        return db;
    }
}

/// <summary>ZalriroSilverItems keeps what it registered for the process: only this class's first test registers the twelve.</summary>
public class ZalriroSilverTests : HostTest
{
    /// <summary>
    /// VisEquipment reports worn items as stable hashes of their ids, so the visibility test and
    /// SlotForHash take this value.
    /// </summary>
    static int Hash(int tier, int slot) { return Id(tier, slot).GetStableHashCode(); }

    [Fact]
    public void TwelveItemsCopyTheirVanillaPieceAndDriveTheBodyMask()
    {
        ObjectDB db = ZalriroWorld.Create();
        // Removing the ArmorPaddedGreaves recipe (tier 1, slot 2) sends that copy down the
        // disabled-recipe branch below.
        db.m_recipes.RemoveAll(r => r.m_item.name == "ArmorPaddedGreaves");
        new GameObject("plugin").AddComponent<Plugin>(); // gives Plugin.Info/Error a logger
        ZalriroSilverItems.Initialize();
        try
        {
            PrefabManager.RaiseVanillaPrefabsAvailable();
            ItemManager.Instance.RegisterItems(db, true);
            // Every vanilla armor value rises by 100 between the two passes, so the equality below
            // holds only if the copies take their values from the later pass.
            foreach (string piece in ZalriroWorld.Pieces) db.Shared(piece).m_armor += 100f;
            ItemManager.Instance.RegisterItems(db, false);

            for (int tier = 0; tier < 4; tier++)
                for (int slot = 0; slot < 3; slot++)
                {
                    // For example, tier 2, slot 1 gives index 7, which is ArmorCarapaceChest.
                    string id = Id(tier, slot), piece = ZalriroWorld.Pieces[tier * 3 + slot];
                    var shared = db.Shared(id);
                    var source = db.Shared(piece);
                    Assert.Equal("Zalriro " + Tiers[tier] + " " + Slots[slot], shared.m_name);
                    Assert.NotSame(source, shared);
                    Assert.Equal((source.m_armor, source.m_weight), (shared.m_armor, shared.m_weight));
                    // Helmet copies get Pierce and Frost Resistant in place of the helmet's native
                    // Frost Weak; chest and legs copies take their source's list.
                    Assert.Equal(slot == 0 ? new[] { ZalriroWorld.Mod(DamageType.Pierce, DamageModifier.Resistant), ZalriroWorld.Mod(DamageType.Frost, DamageModifier.Resistant) }
                        : source.m_damageModifiers.ToArray(), shared.m_damageModifiers);
                    // SlotForHash maps an item hash back to its slot; a vanilla hash gives -1, as
                    // checked after the loop.
                    Assert.Equal(slot, SlotForHash(Hash(tier, slot)));

                    Recipe recipe = db.m_recipes.Single(r => r.name == "Recipe_" + id);
                    Recipe vanilla = db.m_recipes.SingleOrDefault(r => r.m_item.name == piece);
                    // With no vanilla recipe, the copy's recipe still exists but is disabled and
                    // needs nothing.
                    if (vanilla == null) { Assert.False(recipe.m_enabled); Assert.Empty(recipe.m_resources); continue; }
                    Assert.True(recipe.m_enabled);
                    Assert.Same(vanilla.m_craftingStation, recipe.m_craftingStation);
                    // Tier 0 copies only the vanilla requirement; higher tiers add one of the
                    // previous tier's item.
                    Assert.Equal(tier == 0 ? 1 : 2, recipe.m_resources.Length);
                    Piece.Requirement copied = recipe.m_resources[0], original = vanilla.m_resources[0];
                    // The requirement is a new object with the same values, so editing one recipe
                    // can't change the other.
                    Assert.NotSame(original, copied);
                    Assert.Equal((original.m_resItem, original.m_amount, original.m_amountPerLevel), (copied.m_resItem, copied.m_amount, copied.m_amountPerLevel));
                    if (tier == 0) continue;
                    Piece.Requirement reforge = recipe.m_resources[1];
                    Assert.Same(db.GetItemPrefab(Id(tier - 1, slot)).GetComponent<ItemDrop>(), reforge.m_resItem);
                    // The reforge takes exactly one previous-tier piece, adds nothing per level,
                    // and has m_recover set to false.
                    Assert.Equal((1, 0, false), (reforge.m_amount, reforge.m_amountPerLevel, reforge.m_recover));
                }
            Assert.Equal(-1, SlotForHash("ArmorWolfChest".GetStableHashCode()));
            // The missing-piece test shows "vanilla restored" on the error path, so its absence
            // here means registration went through.
            Assert.DoesNotContain("vanilla restored", Log(ZalriroWorld.Logger));
            VisibilityFollowsTheWornSlots();
        }
        finally { ZalriroSilverItems.Shutdown(); }
    }

    /// <summary>Five body faces over two submeshes: helmet, chest, none | none, legs.</summary>
    static void VisibilityFollowsTheWornSlots()
    {
        // Eight vertices and 15 indices make five triangles: three go into submesh 0 and two into
        // submesh 1.
        var mesh = Build.Mesh(8, 15);
        mesh.subMeshCount = 2;
        mesh.SetTriangles(new[] { 0, 1, 2, 1, 2, 3, 2, 3, 4 }, 0);
        mesh.SetTriangles(new[] { 3, 4, 5, 4, 5, 6 }, 1);
        var body = new GameObject("Body").AddComponent<SkinnedMeshRenderer>();
        body.sharedMesh = mesh;
        var pants = new GameObject("Pants").AddComponent<SkinnedMeshRenderer>();
        GameObject[] armour = { new GameObject("Helmet"), new GameObject("Chest"), new GameObject("Legs") };
        var equipment = new GameObject("Equipment").AddComponent<VisEquipment>();
        var owned = new List<UnityEngine.Object>();
        try
        {
            // Four face entries against five faces: the constructor must throw.
            Plugin.FaceBits = new byte[4];
            Assert.Throws<InvalidOperationException>(() => new ZalriroSilverVisibility(equipment, body, pants, armour, owned));
            // One entry per face: bit 1 for face 0 (helmet), 2 for face 1 (chest), 0 for faces 2
            // and 3, and 4 for face 4 (legs).
            Plugin.FaceBits = new byte[] { 1, 2, 0, 0, 4 };
            var visibility = new ZalriroSilverVisibility(equipment, body, pants, armour, owned);

            // With a tier 2 helmet, a vanilla chest and tier 0 legs, faces 0 and 4 go, the Helmet
            // and Legs objects show, and the pants hide. Submesh 0 keeps (1,2,3) and (2,3,4);
            // submesh 1 keeps (3,4,5).
            equipment.SetItemHashes(Hash(2, 0), "ArmorWolfChest".GetStableHashCode(), Hash(0, 2), 0);
            visibility.Tick();
            Assert.Equal(new[] { true, false, true }, armour.Select(a => a.activeSelf));
            Assert.False(pants.gameObject.activeSelf);
            Assert.Equal(new[] { 1, 2, 3, 2, 3, 4 }, body.sharedMesh.GetTriangles(0));
            Assert.Equal(new[] { 3, 4, 5 }, body.sharedMesh.GetTriangles(1));

            // A legguards id worn as helmet counts for nothing; the chest alone leaves the pants shown.
            equipment.SetItemHashes(Hash(0, 2), Hash(3, 1), 0, 0);
            visibility.Tick();
            Assert.Equal(new[] { false, true, false }, armour.Select(a => a.activeSelf));
            Assert.True(pants.gameObject.activeSelf);
            // Only face 1, the chest face, is removed.
            Assert.Equal(new[] { 0, 1, 2, 2, 3, 4 }, body.sharedMesh.GetTriangles(0));
            Assert.Equal(new[] { 3, 4, 5, 4, 5, 6 }, body.sharedMesh.GetTriangles(1));

            equipment.SetItemHashes(0, 0, Hash(1, 2), 0);
            visibility.Tick();
            // Restore after a legs-only tick puts back the very same mesh with all 15 indices,
            // shows the pants again and hides every armour object.
            visibility.Restore();
            Assert.Same(mesh, body.sharedMesh);
            Assert.Equal(15, mesh.triangles.Length);
            Assert.True(pants.gameObject.activeSelf);
            Assert.DoesNotContain(armour, a => a.activeSelf);
        }
        finally { Plugin.FaceBits = null; }
    }

    [Fact]
    public void MissingVanillaPieceIsLoggedAndRegistersNothing()
    {
        ObjectDB db = ZalriroWorld.Create();
        // Without HelmetDrake, the first tier-0 copy can't be built.
        db.m_items.Remove(db.GetItemPrefab("HelmetDrake"));
        // Counts are taken before registration, so the assertions show nothing was added, not even
        // copies of the eleven pieces that exist.
        int items = db.m_items.Count, recipes = db.m_recipes.Count;
        new GameObject("plugin").AddComponent<Plugin>();
        ZalriroSilverItems.Initialize();
        try
        {
            PrefabManager.RaiseVanillaPrefabsAvailable();
            ItemManager.Instance.RegisterItems(db, false);
        }
        finally { ZalriroSilverItems.Shutdown(); }
        // The missing piece is reported as one logged error that names it.
        Assert.Contains("[Error  :" + ZalriroWorld.Logger + "] ZALRIRO_V5_TEST vanilla restored: System.InvalidOperationException: Required vanilla armor unavailable HelmetDrake", Log(ZalriroWorld.Logger));
        Assert.Equal((items, recipes), (db.m_items.Count, db.m_recipes.Count));
        Assert.Null(PrefabManager.Instance.GetPrefab(Id(0, 0)));
    }
}

public class ZalriroCloakItemTests : HostTest
{
    const string Cloak = ZalriroWolfCloakItems.ItemId;
    /// <summary>
    /// These lists are filled by the callbacks passed to Initialize, so each test reads what the
    /// cloak code reported.
    /// </summary>
    readonly List<string> info = new List<string>(), errors = new List<string>();

    void Initialize()
    {
        ZalriroWolfCloakItems.Shutdown(); // clears a start left by another test
        ZalriroWolfCloakItems.Initialize(info.Add, e => errors.Add(e.Message));
    }

    [Fact]
    public void CloakIsCapeWolfWithoutItsAttachmentAndFollowsItsStatsAndRecipe()
    {
        ObjectDB db = ZalriroWorld.Create();
        GameObject cape = db.GetItemPrefab("CapeWolf");
        Initialize();
        try
        {
            PrefabManager.RaiseVanillaPrefabsAvailable();
            // The clone exists once vanilla prefabs are available, before any RegisterItems call.
            GameObject clone = PrefabManager.Instance.GetPrefab(Cloak);
            Assert.Null(clone.transform.Find("attach_skin"));
            Assert.Empty(clone.GetComponentsInChildren<MagicaCloth>(true));
            Assert.NotNull(clone.transform.Find("log").GetComponent<MeshRenderer>());
            // CapeWolf itself keeps both components, so only the clone was stripped.
            Assert.Equal(2, cape.transform.Find("attach_skin").GetComponents<Component>().Count(c => c is MagicaCloth || c is SkinnedMeshRenderer));

            var source = db.Shared("CapeWolf");
            // Stats changed after the clone was made still reach the cloak through RegisterItems.
            source.m_armor = 7f; source.m_weight = 2.5f;
            ItemManager.Instance.RegisterItems(db, false);
            var shared = db.Shared(Cloak);
            Assert.Equal("Zalriro Wolf Cloak", shared.m_name);
            Assert.NotSame(source, shared);
            Assert.Equal((7f, 2.5f), (shared.m_armor, shared.m_weight));
            Assert.Equal(source.m_damageModifiers, shared.m_damageModifiers);

            Recipe recipe = db.m_recipes.Single(r => r.name == "Recipe_" + Cloak), vanilla = db.m_recipes.Single(r => r.m_item.name == "CapeWolf");
            Assert.True(recipe.m_enabled);
            Assert.Same(vanilla.m_craftingStation, recipe.m_craftingStation);
            Piece.Requirement copied = Assert.Single(recipe.m_resources);
            Assert.NotSame(vanilla.m_resources[0], copied);
            // The values 20 and 3 come from Create's CapeWolf recipe.
            Assert.Equal((vanilla.m_resources[0].m_resItem, 20, 3), (copied.m_resItem, copied.m_amount, copied.m_amountPerLevel));
            Assert.Empty(errors);
        }
        finally { ZalriroWolfCloakItems.Shutdown(); }
    }

    /// <summary>
    /// Builds a prefab under the cloak id with the given number of SkinnedMeshRenderer children,
    /// two by default.
    /// </summary>
    static GameObject Template(int renderers = 2)
    {
        var template = new GameObject(Cloak);
        for (int i = 0; i < renderers; i++) Build.Child(template, "Cloak" + i).AddComponent<SkinnedMeshRenderer>();
        return template;
    }

    [Fact]
    public void AnOwnedIdIsRefusedAndOnlyTheExactTemplateIsRenamed()
    {
        ObjectDB db = ZalriroWorld.Create();
        GameObject template = Template();
        // Putting a prefab with the cloak id into the database makes the id owned before the cloak
        // code starts.
        db.m_items.Add(template);
        Initialize();
        PrefabManager.RaiseVanillaPrefabsAvailable();
        ZalriroWolfCloakItems.Shutdown();
        // The refusal is one error and no info, and the owning prefab is left as it is.
        Assert.Equal(new[] { "Cloak item identity already owned: " + Cloak }, errors);
        Assert.Empty(info);
        Assert.Same(template, PrefabManager.Instance.GetPrefab(Cloak));

        GameObject withDrop = Template(), renamed = Template();
        withDrop.AddComponent<ItemDrop>();
        renamed.name = "ZalriroWolfCloak";
        // Each of these is refused: one with an ItemDrop, one under another name, one with a
        // single renderer, and null.
        foreach (GameObject other in new[] { withDrop, renamed, Template(1), null })
            Assert.Throws<InvalidOperationException>(() => ZalriroWolfCloakItems.PrepareVisualTemplate(other));
        ZalriroWolfCloakItems.PrepareVisualTemplate(template);
        // Only the exact template is renamed, to VisualTemplateId.
        Assert.Equal(ZalriroWolfCloakItems.VisualTemplateId, template.name);
    }
}
