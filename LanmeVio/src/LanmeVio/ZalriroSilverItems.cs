/*
 * Creates twelve armour items, one per tier and slot, each cloned from a vanilla piece and given a
 * disabled, resource-free recipe. Once the vanilla ObjectDB is populated, it copies stats,
 * resistances and the recipe from the vanilla source into each clone, and gives helmets the wolf
 * cape's frost modifier. ArmorMaterial builds a material on the vanilla creature armour shader
 * using Zalriro textures. ZalriroSilverVisibility reads the equipped-item hashes on every Tick and
 * maps them through SlotForHash, which Register fills, to a slot bitmask. That mask shows the
 * fitted pieces, hides the pants and swaps in a cached body mesh with the covered faces removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

namespace LanmeVio
{
    /// <summary>
    /// Fitted Zalriro armour is an additional row, never a replacement of vanilla gear.
    /// Storage, armour, shared data and visuals are independent here.
    /// </summary>
    public static class ZalriroSilverItems
    {
        /// <summary>
        /// The index into this array is the slot number. It is used in Id, as the column of
        /// Vanilla, and as the bit position in the visibility mask: helmet is bit 1, chest is bit 2
        /// and legs is bit 4.
        /// </summary>
        public static readonly string[] Slots = { "Helmet", "Chest", "Legguards" };
        /// <summary>
        /// The index into this array is the tier, which selects a row of Vanilla. Tiers 0 and 1
        /// name "forge" in their config, tiers 2 and 3 name "blackforge", and every tier above 0
        /// also consumes the previous tier's piece.
        /// </summary>
        public static readonly string[] Tiers = { "Silver", "Plains", "Mistlands", "Ashlands" };
        /// <summary>
        /// Rows are tiers and columns are slots. Each entry is the vanilla prefab that the item is
        /// cloned from and whose stats and recipe Synchronize copies.
        /// </summary>
        private static readonly string[,] Vanilla = {
            { "HelmetDrake", "ArmorWolfChest", "ArmorWolfLegs" },
            { "HelmetPadded", "ArmorPaddedCuirass", "ArmorPaddedGreaves" },
            { "HelmetCarapace", "ArmorCarapaceChest", "ArmorCarapaceLegs" },
            { "HelmetFlametal", "ArmorFlametalChest", "ArmorFlametalLegs" } };
        /// <summary>
        /// Each tier and slot pair gives one id, for example tier 2, slot 1 gives
        /// "NH_ZalriroMistlandsChest".
        /// </summary>
        public static string Id(int tier, int slot) => "NH_Zalriro" + Tiers[tier] + Slots[slot];
        /// <summary>
        /// Filled only by Register. Synchronize skips any pair missing from it, for example pairs
        /// left unregistered after Register threw partway through.
        /// </summary>
        private static readonly Dictionary<string, CustomItem> items = new Dictionary<string, CustomItem>();
        /// <summary>
        /// Maps the stable hash of each item id to its slot index. For example, the hash of
        /// "NH_ZalriroSilverChest" maps to 1.
        /// </summary>
        private static readonly Dictionary<int, int> equipmentSlots = new Dictionary<int, int>();

        /// <summary>
        /// Returns -1 for any hash that is not one of the twelve ids, so vanilla gear never sets a
        /// mask bit.
        /// </summary>
        public static int SlotForHash(int hash) => equipmentSlots.TryGetValue(hash, out var slot) ? slot : -1;

        /// <summary>
        /// Register and Synchronize are reached only through these event subscriptions.
        /// </summary>
        public static void Initialize()
        {
            // Registration needs vanilla prefabs. Recipe component refs need the populated
            // vanilla ObjectDB, but the newly registered items are visible by then.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            // Synchronize is subscribed to both registration events. Each run rebuilds the
            // modifier lists and resources from the vanilla data instead of appending, so repeated
            // runs give the same result.
            ItemManager.OnItemsRegistered += Synchronize;
            ItemManager.OnItemsRegisteredFejd += Synchronize;
        }

        /// <summary>
        /// Removing a handler that is no longer attached, such as Register after it has run, has no
        /// effect.
        /// </summary>
        public static void Shutdown()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            ItemManager.OnItemsRegistered -= Synchronize;
            ItemManager.OnItemsRegisteredFejd -= Synchronize;
        }

        private static void Register()
        {
            // Unsubscribing first makes Register run at most once per subscription, even if it
            // throws. A second run would fail on the duplicate keys in items.Add.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            try
            {
                // Four tiers times three slots gives the twelve items named in the log line below.
                for (int tier = 0; tier < 4; ++tier)
                    for (int slot = 0; slot < 3; ++slot)
                    {
                        string id = Id(tier, slot), source = Vanilla[tier, slot];
                        var prefab = PrefabManager.Instance.GetPrefab(source);
                        // Throwing here ends the whole loop through the catch below, so earlier
                        // pairs stay registered and later ones are not created.
                        if (!prefab || !prefab.GetComponent<ItemDrop>()) throw new InvalidOperationException("Required vanilla armor unavailable " + source);
                        // The requirements start empty; Synchronize supplies the real ones from
                        // the vanilla recipe.
                        var config = new ItemConfig {
                            Name = "Zalriro " + Tiers[tier] + " " + Slots[slot],
                            Description = "Fitted silver wolf armor. " + (tier == 0
                                ? "Mountain resources matching vanilla silver armor."
                                : "Reforge the preceding Zalriro armor using this biome's vanilla armor resources.")
                                + (slot == 0 ? " Frost protection matching the Wolf Fur Cape." : ""),
                            CraftingStation = tier < 2 ? "forge" : "blackforge",
                            Requirements = new RequirementConfig[0]
                        };
                        var item = new CustomItem(id, source, config);
                        // Synchronize writes into the clone's shared data, so sharing the vanilla
                        // object would change the vanilla armour too.
                        if (System.Object.ReferenceEquals(item.ItemDrop.m_itemData.m_shared, prefab.GetComponent<ItemDrop>().m_itemData.m_shared))
                            throw new InvalidOperationException("Item shared data must be independent");
                        // Keep the source object but give it a deliberately inert compatibility
                        // recipe that has no resources. Synchronize below owns the schematic
                        // and enables it only when the vanilla recipe exists.
                        var recipe = ScriptableObject.CreateInstance<Recipe>();
                        recipe.name = "Recipe_" + id;
                        recipe.m_item = item.ItemDrop;
                        recipe.m_resources = new Piece.Requirement[0];
                        recipe.m_amount = 1;
                        // The recipe stays disabled until Synchronize finds a matching vanilla
                        // recipe.
                        recipe.m_enabled = false;
                        item.Recipe = new CustomRecipe(recipe, false, false);
                        if (!ItemManager.Instance.AddItem(item)) throw new InvalidOperationException("Item registration rejected " + id);
                        items.Add(id, item);
                            // This is the same hash form that ZalriroSilverVisibility compares
                            // against the equipped-item hash fields.
                            equipmentSlots.Add(StringExtensionMethods.GetStableHashCode(id), slot);
                    }
                // This fixed message is logged only when all twelve items register without an
                // exception.
                Plugin.Info("ZALRIRO_SILVER_ITEMS registered=12 vanillaChaosItemsUnchanged=True recipesPendingExactVanillaCopy=True");
            }
            catch (Exception exception) { Plugin.Error(exception); }
        }

        private static void Synchronize()
        {
            try
            {
                ObjectDB db = ObjectDB.instance;
                // Without an ObjectDB or its recipe list, nothing is done and the next
                // registration event tries again.
                if (!db || db.m_recipes == null) return;
                for (int tier = 0; tier < 4; ++tier)
                    for (int slot = 0; slot < 3; ++slot)
                    {
                        string id = Id(tier, slot);
                        if (!items.TryGetValue(id, out var item)) continue;
                        var sourcePrefab = db.GetItemPrefab(Vanilla[tier, slot]);
                        var copy = db.GetItemPrefab(id);
                        // If either prefab is missing, the pair is skipped and keeps whatever
                        // values it had before.
                        if (!sourcePrefab || !copy) continue;
                        var sourceShared = sourcePrefab.GetComponent<ItemDrop>().m_itemData.m_shared;
                        var copyShared = copy.GetComponent<ItemDrop>().m_itemData.m_shared;
                        // Only these gameplay fields are copied; the clone keeps its own name and
                        // description.
                        copyShared.m_armor = sourceShared.m_armor;
                        copyShared.m_armorPerLevel = sourceShared.m_armorPerLevel;
                        copyShared.m_maxQuality = sourceShared.m_maxQuality;
                        copyShared.m_weight = sourceShared.m_weight;
                        copyShared.m_scaleWeightByQuality = sourceShared.m_scaleWeightByQuality;
                        copyShared.m_maxDurability = sourceShared.m_maxDurability;
                        copyShared.m_durabilityPerLevel = sourceShared.m_durabilityPerLevel;
                        copyShared.m_movementModifier = sourceShared.m_movementModifier;
                        copyShared.m_eitrRegenModifier = sourceShared.m_eitrRegenModifier;
                        copyShared.m_heatResistanceModifier = sourceShared.m_heatResistanceModifier;
                        // Copy this vanilla item's native resistances; helmets take the Wolf Fur Cape's exact frost value.
                        copyShared.m_damageModifiers = new List<HitData.DamageModPair>(sourceShared.m_damageModifiers);
                        // The list built just above is new, so the frost edit below changes only
                        // the clone. For a helmet, any native frost entries are removed and the
                        // cape's single frost entry is added, leaving exactly one.
                        if (slot == 0)
                        {
                            GameObject capeObject = db.GetItemPrefab("CapeWolf");
                            if (!capeObject) throw new InvalidOperationException("CapeWolf frost reference unavailable");
                            var frost = capeObject.GetComponent<ItemDrop>().m_itemData.m_shared.m_damageModifiers.Where(x => x.m_type == HitData.DamageType.Frost).ToList();
                            // Zero or several frost entries on the cape abort the whole run
                            // through the catch, leaving later pairs unsynchronized.
                            if (frost.Count != 1) throw new InvalidOperationException("CapeWolf has no unique Frost modifier; do not invent one");
                            copyShared.m_damageModifiers.RemoveAll(x => x.m_type == HitData.DamageType.Frost);
                            copyShared.m_damageModifiers.Add(frost[0]);
                        }
                        var recipe = item.Recipe != null ? item.Recipe.Recipe : null;
                        // Takes the first vanilla recipe that produces the source piece and has at
                        // least one resource; empty recipes are ignored.
                        var source = db.m_recipes.FirstOrDefault(r =>
                            r && r.m_item && r.m_item.name == Vanilla[tier, slot]
                            && r.m_resources != null && r.m_resources.Length > 0);
                        if (!recipe || !source)
                        {
                            // A recipe left enabled by an earlier run is turned off when the
                            // vanilla recipe is no longer found.
                            if (recipe) recipe.m_enabled = false;
                            // Keep the schematic disabled.
                            Plugin.Info("ZALRIRO_SILVER_RECIPE unavailable=" + id + " missingVanillaRecipe=True");
                            continue;
                        }
                        // Each requirement is copied into a new object, so appending to this list
                        // never alters the vanilla recipe's array. The resource items themselves
                        // are still shared references.
                        var resources = source.m_resources.Select(r => new Piece.Requirement {
                            m_resItem = r.m_resItem, m_amount = r.m_amount,
                            m_extraAmountOnlyOneIngredient = r.m_extraAmountOnlyOneIngredient,
                            m_amountPerLevel = r.m_amountPerLevel,
                            m_upgraderResource = r.m_upgraderResource, m_recover = r.m_recover
                        }).ToList();
                        // For example, tier 2 slot 1 (Mistlands Chest) adds one
                        // NH_ZalriroPlainsChest with 0 per level and no recovery.
                        if (tier > 0)
                        {
                            var previous = db.GetItemPrefab(Id(tier - 1, slot));
                            if (!previous) throw new InvalidOperationException("Previous tier missing " + id);
                            // Reforging consumes the preceding tier's piece.
                            resources.Add(new Piece.Requirement { m_resItem = previous.GetComponent<ItemDrop>(), m_amount = 1, m_amountPerLevel = 0, m_recover = false });
                        }
                        // The station comes from the vanilla recipe, not from the config's forge
                        // or blackforge.
                        recipe.m_craftingStation = source.m_craftingStation;
                        recipe.m_repairStation = source.m_repairStation;
                        recipe.m_minStationLevel = source.m_minStationLevel;
                        recipe.m_amount = 1; // Armour pieces are not stackable.
                        recipe.m_requireOnlyOneIngredient = source.m_requireOnlyOneIngredient;
                        recipe.m_qualityResultAmountMultiplier = source.m_qualityResultAmountMultiplier;
                        recipe.m_resources = resources.ToArray();
                        // The recipe is enabled only after all its fields and resources are set.
                        recipe.m_enabled = true;
                        Plugin.Info("ZALRIRO_SILVER_RECIPE " + id + " source=" + Vanilla[tier, slot]
                            + " station=" + (recipe.m_craftingStation ? recipe.m_craftingStation.name : "none")
                            + " resources=" + string.Join(",", resources.Select(r => r.m_resItem.name + ":" + r.m_amount + "+" + r.m_amountPerLevel + "/quality"))
                            + " frost=" + (slot == 0 ? copyShared.m_damageModifiers.First(r => r.m_type == HitData.DamageType.Frost).m_modifier.ToString() : "native"));
                    }
            }
            catch (Exception exception) { Plugin.Error(exception); }
        }

        /// <summary>
        /// The returned material is added to owned, so the caller is responsible for destroying it.
        /// Only textures and keywords come from source; every other setting comes from the vanilla
        /// prototype material.
        /// </summary>
        public static Material ArmorMaterial(Material source, List<UnityEngine.Object> owned)
        {
            // Copy the live vanilla Custom/Creature armour shader and supply only Zalriro
            // textures/keywords; no foreign shader is compiled.
            Renderer prototypeRenderer = null;
            // Tries the wolf chest first and falls back to the bronze chest, stopping at the first
            // renderer whose shared material uses Custom/Creature.
            foreach (string prototypeName in new[] { "ArmorWolfChest", "ArmorBronzeChest" })
            {
                GameObject prototype = PrefabManager.Instance.GetPrefab(prototypeName);
                prototypeRenderer = prototype ? prototype.GetComponentsInChildren<Renderer>(true)
                    .FirstOrDefault(x => x.sharedMaterial && x.sharedMaterial.shader.name == "Custom/Creature") : null;
                if (prototypeRenderer) break;
            }
            // A missing prototype and an unsupported shader both throw rather than return a
            // different shader.
            if (!prototypeRenderer || !prototypeRenderer.sharedMaterial.shader.isSupported)
                throw new InvalidOperationException("Supported native Custom/Creature armor shader required");
            Material material = new Material(prototypeRenderer.sharedMaterial) { name = source.name + "_NativeCreature" };
            owned.Add(material);
            material.SetTexture("_MainTex", source.GetTexture("_MainTex"));
            material.SetTexture("_MetallicGlossMap", source.GetTexture("_MetallicGlossMap"));
            if (material.HasProperty("_BumpMap"))
            {
                material.SetTexture("_BumpMap", source.GetTexture("_BumpMap"));
                // The normal-map keyword follows whether source has a bump texture, so a null
                // texture does not leave the keyword on.
                if (source.GetTexture("_BumpMap")) material.EnableKeyword("_NORMALMAP"); else material.DisableKeyword("_NORMALMAP");
            }
            if (material.HasProperty("_BumpScale")) material.SetFloat("_BumpScale", 1f);
            // Emission is cleared here and its keyword is disabled at the end, so the copy has no
            // glow.
            if (material.HasProperty("_EmissionMap")) material.SetTexture("_EmissionMap", null);
            foreach (string property in new[] { "_Color", "_MetalColor" })
                if (material.HasProperty(property)) material.SetColor(property, Color.white);
            // Zero hue, saturation and value shift, with white colours, leave the Zalriro
            // textures untinted.
            foreach (string property in new[] { "_Hue", "_Saturation", "_Value" })
                if (material.HasProperty(property)) material.SetFloat(property, 0f);
            // Metallic and gloss are set to their maximum of 1 wherever the shader exposes them.
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 1f);
            if (material.HasProperty("_MetalGloss")) material.SetFloat("_MetalGloss", 1f);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 1f);
            if (material.HasProperty("_UseGlossmap")) material.SetFloat("_UseGlossmap", 1f);
            material.DisableKeyword("_EMISSION");
            return material;
        }
    }

    /// <summary>Shows the fitted armour pieces for equipped Zalriro items and hides the body faces they cover.</summary>
    public sealed class ZalriroSilverVisibility
    {
        private readonly VisEquipment equipment;
        private readonly SkinnedMeshRenderer body, pants;
        /// <summary>
        /// Indexed by slot: element 0 is the helmet, 1 the chest and 2 the legs. Tick reads all
        /// three elements.
        /// </summary>
        private readonly GameObject[] armor;
        /// <summary>
        /// The body's mesh as captured at construction. It is used whenever the mask is 0 and by
        /// Restore.
        /// </summary>
        private readonly Mesh original;
        private readonly List<UnityEngine.Object> owned;
        /// <summary>
        /// Cached per mask value from 1 to 7, so at most seven variant meshes are ever built.
        /// </summary>
        private readonly Dictionary<int, Mesh> variants = new Dictionary<int, Mesh>();

        public ZalriroSilverVisibility(VisEquipment v, SkinnedMeshRenderer b, SkinnedMeshRenderer p, GameObject[] components, List<UnityEngine.Object> ownedObjects)
        {
            equipment = v; body = b; pants = p; armor = components; owned = ownedObjects; original = b.sharedMesh;
            // FaceBits needs one entry per triangle across all submeshes of the original body
            // mesh; each entry's bits name the slots that cover that face.
            if (Plugin.FaceBits.Length != original.triangles.Length / 3) throw new InvalidOperationException("Exact body-face coverage count");
        }

        public void Tick()
        {
            // For example, with a Zalriro helmet and legs but a vanilla chest, the mask is 1 | 0 |
            // 4 = 5. Armor pieces 0 and 2 show, the pants hide and the body uses variant 5.
            int helmetMask = ZalriroSilverItems.SlotForHash(helmet(equipment)) == 0 ? 1 : 0;
            int chestMask = ZalriroSilverItems.SlotForHash(chest(equipment)) == 1 ? 2 : 0;
            int legMask = ZalriroSilverItems.SlotForHash(legs(equipment)) == 2 ? 4 : 0;
            int mask = helmetMask | chestMask | legMask;
            for (int i = 0; i < 3; ++i) armor[i].SetActive((mask & (1 << i)) != 0);
            // The pants are hidden only while Zalriro leggings are worn.
            pants.gameObject.SetActive((mask & 4) == 0);
            // A mask of 0 puts back the original mesh without building or caching anything.
            body.sharedMesh = mask == 0 ? original : Variant(mask);
        }

        private Mesh Variant(int mask)
        {
            if (variants.TryGetValue(mask, out Mesh cached)) return cached;
            Mesh mesh = UnityEngine.Object.Instantiate(original);
            mesh.name = original.name + "_SilverEquipmentMask_" + mask;
            // face counts triangles across submeshes so that it matches the order of FaceBits. If
            // submesh 0 has 100 triangles, the first triangle of submesh 1 reads FaceBits[100].
            int face = 0;
            for (int subMesh = 0; subMesh < original.subMeshCount; ++subMesh)
            {
                var triangles = original.GetTriangles(subMesh);
                var keep = new List<int>();
                for (int i = 0; i < triangles.Length; i += 3)
                {
                    // A face is dropped if any of its bits overlap the mask. A face with bits 2 is
                    // dropped for masks 3 or 6 but kept for mask 5.
                    if ((Plugin.FaceBits[face + i / 3] & mask) != 0) continue;
                    keep.Add(triangles[i]); keep.Add(triangles[i + 1]); keep.Add(triangles[i + 2]);
                }
                // Passing false skips bounds recalculation, so the variant keeps the bounds copied
                // from the original.
                mesh.SetTriangles(keep, subMesh, false);
                face += triangles.Length / 3;
            }
            // The variant goes into owned so the caller can destroy it along with the other
            // created objects.
            owned.Add(mesh); variants.Add(mask, mesh); return mesh;
        }

        public void Restore()
        {
            // Each object is checked because the renderers or armour objects may already be
            // destroyed.
            if (body) body.sharedMesh = original;
            if (pants) pants.gameObject.SetActive(true);
            foreach (var item in armor) if (item) item.SetActive(false);
        }

        /// <summary>
        /// Harmony field refs read VisEquipment's private hash fields by name on every Tick.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, int> helmet = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentHelmetItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> chest = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentChestItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> legs = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLegItemHash");
    }
}
