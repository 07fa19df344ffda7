/*
 * Adds a separate cloak item that is cloned from the vanilla CapeWolf through Jotunn and kept in
 * step with it. Initialize hooks Register to vanilla-prefab availability and Synchronize to both
 * item-registration events. Register builds the clone with a disabled, empty recipe and removes
 * its attach_skin child while keeping its "log" child. Synchronize then copies the cape's stats
 * and recipe onto the clone on every registration event. The static item and the log and error
 * callbacks are shared by these methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace LanmeVio;

public static class ZalriroWolfCloakItems
{
    /// <summary>
    /// Synchronize looks the clone up by this name, Matches hashes it, and
    /// StripClonedNativeAttachment requires the clone to carry exactly this name.
    /// </summary>
    public const string ItemId = "NH_ZalriroWolfCloak";
    /// <summary>
    /// PrepareVisualTemplate gives an accepted template this name, so the template no longer
    /// carries ItemId as its name.
    /// </summary>
    public const string VisualTemplateId = ItemId + "_VisualTemplate";

    /// <summary>
    /// Register sets this field. Synchronize returns early while it is still null.
    /// </summary>
    private static CustomItem item;
    private static bool initialized;
    private static Action<string> log;
    private static Action<Exception> error;

    /// <summary>
    /// Accepts only a prefab named exactly ItemId that has no ItemDrop and exactly two
    /// SkinnedMeshRenderers, with inactive children counted. Any other prefab throws, and only an
    /// accepted one is renamed.
    /// </summary>
    public static void PrepareVisualTemplate(GameObject prefab)
    {
        if (prefab == null || prefab.name != ItemId || prefab.GetComponent<ItemDrop>() != null
            || prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length != 2)
        {
            throw new InvalidOperationException("Exact non-item cloak visual template required");
        }
        prefab.name = VisualTemplateId;
    }

    /// <summary>
    /// Only the first call stores callbacks and subscribes. Later calls return at once until
    /// Shutdown clears the flag, so handlers are never added twice.
    /// </summary>
    public static void Initialize(Action<string> info, Action<Exception> failure)
    {
        if (initialized)
        {
            return;
        }
        log = info;
        error = failure;
        initialized = true;
        PrefabManager.OnVanillaPrefabsAvailable += Register;
        ItemManager.OnItemsRegistered += Synchronize;
        ItemManager.OnItemsRegisteredFejd += Synchronize;
    }

    /// <summary>
    /// Removing a handler that is not subscribed does nothing, so this is harmless before
    /// Initialize. The registered item and its recipe are left in place.
    /// </summary>
    public static void Shutdown()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        ItemManager.OnItemsRegistered -= Synchronize;
        ItemManager.OnItemsRegisteredFejd -= Synchronize;
        initialized = false;
    }

    /// <summary>
    /// Compares against the stable hash of ItemId, so a caller can test a hashed item name against
    /// the cloak.
    /// </summary>
    public static bool Matches(int hash)
    {
        return hash == ItemId.GetStableHashCode();
    }

    private static void Register()
    {
        // Unsubscribes before doing any work, so a later availability event cannot run
        // registration again, even if this attempt throws.
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        try
        {
            GameObject source = PrefabManager.Instance.GetPrefab("CapeWolf");
            if (source == null || source.GetComponent<ItemDrop>() == null)
            {
                throw new InvalidOperationException("CapeWolf item unavailable");
            }
            // Refuses to register when any prefab already answers to ItemId.
            if (PrefabManager.Instance.GetPrefab(ItemId) != null)
            {
                throw new InvalidOperationException("Cloak item identity already owned: " + ItemId);
            }

            // The requirements start empty because the real ingredients are filled in later by
            // Synchronize.
            item = new CustomItem(ItemId, "CapeWolf", new ItemConfig
            {
                Name = "Zalriro Wolf Cloak",
                Description = "Zalriro's fitted wolf mantle and hanging Wolf Fur Cape. Mountain recipe and frost protection follow the vanilla Wolf Fur Cape.",
                CraftingStation = "forge",
                Requirements = new RequirementConfig[0]
            });
            if (item.ItemPrefab == null || item.ItemDrop == null)
            {
                throw new InvalidOperationException("Independent cloak item clone unavailable");
            }
            // Compares references. If the shared data were aliased, the stat copying in
            // Synchronize would edit the vanilla cape itself.
            if (item.ItemDrop.m_itemData.m_shared == source.GetComponent<ItemDrop>().m_itemData.m_shared)
            {
                throw new InvalidOperationException("Cloak shared data must be independent");
            }
            StripClonedNativeAttachment(source, item.ItemPrefab);

            // The recipe starts disabled with no resources, so the clone cannot be crafted until
            // Synchronize finds the vanilla recipe.
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + ItemId;
            recipe.m_item = item.ItemDrop;
            recipe.m_resources = new Piece.Requirement[0];
            recipe.m_amount = 1;
            recipe.m_enabled = false;
            item.Recipe = new CustomRecipe(recipe, false, false);
            if (!ItemManager.Instance.AddItem(item))
            {
                throw new InvalidOperationException("Cloak item registration rejected");
            }
            Info("ZALRIRO_WOLF_CLOAK_ITEM registered=" + ItemId + " source=CapeWolf recipePending=True vanillaUnchanged=True nativeAttachmentRemovedFromCustomClone=True dropModelPreserved=True");
        }
        catch (Exception exception)
        {
            Failure(exception);
        }
    }

    /// <summary>
    /// Runs on each registration event, so its copies are repeated every time. It returns silently
    /// when the ObjectDB, its recipes or the item are not ready yet.
    /// </summary>
    private static void Synchronize()
    {
        try
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_recipes == null || item == null)
            {
                return;
            }
            GameObject source = db.GetItemPrefab("CapeWolf");
            GameObject clone = db.GetItemPrefab(ItemId);
            if (source == null || clone == null)
            {
                return;
            }
            ItemDrop.ItemData.SharedData sourceData = source.GetComponent<ItemDrop>().m_itemData.m_shared;
            ItemDrop.ItemData.SharedData cloneData = clone.GetComponent<ItemDrop>().m_itemData.m_shared;
            if (sourceData == cloneData)
            {
                throw new InvalidOperationException("Cloak shared data alias detected");
            }
            // Copies the armor, durability, weight and modifier fields from the source. The
            // damage-modifier list is copied into a new list so that changes to the clone's list
            // do not reach the vanilla one.
            cloneData.m_armor = sourceData.m_armor;
            cloneData.m_armorPerLevel = sourceData.m_armorPerLevel;
            cloneData.m_maxQuality = sourceData.m_maxQuality;
            cloneData.m_weight = sourceData.m_weight;
            cloneData.m_scaleWeightByQuality = sourceData.m_scaleWeightByQuality;
            cloneData.m_maxDurability = sourceData.m_maxDurability;
            cloneData.m_durabilityPerLevel = sourceData.m_durabilityPerLevel;
            cloneData.m_movementModifier = sourceData.m_movementModifier;
            cloneData.m_eitrRegenModifier = sourceData.m_eitrRegenModifier;
            cloneData.m_heatResistanceModifier = sourceData.m_heatResistanceModifier;
            cloneData.m_damageModifiers = new List<HitData.DamageModPair>(sourceData.m_damageModifiers);

            Recipe clonedRecipe = item.Recipe != null ? item.Recipe.Recipe : null;
            // Takes the first recipe whose item is named CapeWolf and that has at least one
            // resource, so recipes with empty or null resources are skipped.
            Recipe vanilla = db.m_recipes.FirstOrDefault(x => x != null && x.m_item != null && x.m_item.name == "CapeWolf" && x.m_resources != null && x.m_resources.Length > 0);
            if (clonedRecipe == null || vanilla == null)
            {
                // Turns the recipe off again so it cannot stay enabled from an earlier run that
                // did find a vanilla recipe.
                if (clonedRecipe != null)
                {
                    clonedRecipe.m_enabled = false;
                }
                Info("ZALRIRO_WOLF_CLOAK_RECIPE unavailable missingVanillaRecipe=True");
                return;
            }
            clonedRecipe.m_craftingStation = vanilla.m_craftingStation;
            clonedRecipe.m_repairStation = vanilla.m_repairStation;
            clonedRecipe.m_minStationLevel = vanilla.m_minStationLevel;
            clonedRecipe.m_amount = vanilla.m_amount;
            clonedRecipe.m_requireOnlyOneIngredient = vanilla.m_requireOnlyOneIngredient;
            clonedRecipe.m_qualityResultAmountMultiplier = vanilla.m_qualityResultAmountMultiplier;
            // Builds new Requirement objects rather than reusing the vanilla ones, so the two
            // recipes do not share requirement instances.
            clonedRecipe.m_resources = vanilla.m_resources.Select(x => new Piece.Requirement
            {
                m_resItem = x.m_resItem,
                m_amount = x.m_amount,
                m_amountPerLevel = x.m_amountPerLevel,
                m_extraAmountOnlyOneIngredient = x.m_extraAmountOnlyOneIngredient,
                m_upgraderResource = x.m_upgraderResource,
                m_recover = x.m_recover
            }).ToArray();
            clonedRecipe.m_enabled = true;
            Info("ZALRIRO_WOLF_CLOAK_RECIPE source=CapeWolf exactResourcesCopied=True frostModifiersCopied=True");
        }
        catch (Exception exception)
        {
            Failure(exception);
        }
    }

    /// <summary>
    /// Removes the clone's attach_skin child and then checks that the source prefab and the clone's
    /// "log" child were left intact. Any failed check throws.
    /// </summary>
    private static void StripClonedNativeAttachment(GameObject source, GameObject clone)
    {
        if (clone == null || clone == source || clone.name != ItemId)
        {
            throw new InvalidOperationException("Exact independent custom cloak prefab required");
        }
        Transform sourceAttach = source.transform.Find("attach_skin");
        Transform cloneAttach = clone.transform.Find("attach_skin");
        Transform cloneDrop = clone.transform.Find("log");
        Transform sourceDrop = source.transform.Find("log");
        // Both prefabs must have their own distinct children. The clone's attach_skin must sit
        // directly under the clone's root.
        if (sourceAttach == null || cloneAttach == null || cloneAttach == sourceAttach || cloneAttach.parent != clone.transform
            || cloneDrop == null || sourceDrop == null || cloneDrop == sourceDrop)
        {
            throw new InvalidOperationException("Exact native attachment/drop model identities unavailable");
        }

        // Counts the source's cloth components and renderers before the removal, so the check
        // below can prove the source was not changed.
        int sourceMagica = source.GetComponentsInChildren<MagicaCloth2.MagicaCloth>(true).Length;
        int sourceRenderers = source.GetComponentsInChildren<Renderer>(true).Length;
        // Destroyed Unity objects compare equal to null. For example, if any renderer captured
        // here under the drop model is destroyed along with attach_skin, the Any check below
        // fails.
        Renderer[] preservedModel = cloneDrop.GetComponentsInChildren<Renderer>(true);
        // DestroyImmediate removes the child at once, so the Find and component checks that follow
        // already see it gone.
        UnityEngine.Object.DestroyImmediate(cloneAttach.gameObject);
        if (sourceAttach == null || cloneDrop == null
            || clone.transform.Find("attach_skin") != null || clone.GetComponentsInChildren<MagicaCloth2.MagicaCloth>(true).Length != 0
            || sourceMagica != source.GetComponentsInChildren<MagicaCloth2.MagicaCloth>(true).Length
            || sourceRenderers != source.GetComponentsInChildren<Renderer>(true).Length
            || preservedModel.Any(x => x == null))
        {
            throw new InvalidOperationException("Clone-only native attachment removal failed preservation checks");
        }
    }

    /// <summary>
    /// Does nothing when no log callback was given.
    /// </summary>
    private static void Info(string message)
    {
        if (log != null)
        {
            log(message);
        }
    }

    /// <summary>
    /// Does nothing when no failure callback was given, so the exception is dropped.
    /// </summary>
    private static void Failure(Exception e)
    {
        if (error != null)
        {
            error(e);
        }
    }
}
