/*
 * Registers a chain of custom two-handed battleaxe items, one per entry in
 * JesterProgression.Tiers, each cloned from the BattleaxeCrystal prefab with its own copied item
 * data, swapped mesh, hidden glow effects and an aura follower. Initialize stores the bundle art,
 * icon, contract and aura in static fields and subscribes Register and Synchronize to the prefab
 * and item-registration events; Shutdown removes them. Register creates every tier once with a
 * disabled placeholder recipe, and Synchronize later rebuilds each tier's stats from installed
 * weapons and copies one matching native recipe, prepending the previous tier as an ingredient. A
 * failing tier is logged and left uncraftable instead of throwing out of the event.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ObtaTec
{
    public static class JesterItem
    {
        /// <summary>
        /// Same string as the first tier's Id in JesterProgression.Tiers; Plugin prints it in its
        /// ready log.
        /// </summary>
        public const string ItemId = "ObtaTec";
        public const string BaseItemId = "BattleaxeCrystal";
        /// <summary>
        /// These four fields are set together by Initialize and read by Register and
        /// ReplaceCustomCloneVisual; they stay null until Initialize succeeds.
        /// </summary>
        private static GameObject visual;
        private static GameObject aura;
        private static Sprite icon;
        private static AssetContract contract;
        /// <summary>
        /// Keyed by tier Id with ordinal comparison; filled by Register and read by Synchronize,
        /// which skips any tier that never made it in. Add throws on a duplicate key.
        /// </summary>
        private static readonly Dictionary<string, CustomItem> items = new Dictionary<string, CustomItem>(StringComparer.Ordinal);
        /// <summary>
        /// Blocks a second Initialize, and so a second set of event subscriptions, until Shutdown
        /// resets it.
        /// </summary>
        private static bool initialized;

        public static void Initialize(GameObject art, Sprite ownIcon, AssetContract identity, GameObject ownAura)
        {
            // Repeats the icon name check done in Plugin.Awake. A null identity fails on the next
            // line with a null reference error instead of this exception.
            if (initialized || ownIcon == null || ownIcon.name != "JesterBattleaxeIcon") throw new InvalidOperationException("Jester initialization or own icon identity invalid");
            identity.RequireAura(ownAura);
            visual = art; aura = ownAura; icon = ownIcon; contract = identity;
            initialized = true;
            // Lets the aura follower ask whether its wielder is attacking; Shutdown sets it back
            // to null.
            JesterAuraFollower.AttackResolver = IsAttacking;
            // Register removes itself on its first run, so tiers are created at most once per
            // subscription.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            ItemManager.OnItemsRegistered += Synchronize;
            ItemManager.OnItemsRegisteredFejd += Synchronize;
        }

        private static bool IsAttacking(Transform model)
        {
            // Walks up from the model to the owning Humanoid; a model with no Humanoid above it
            // reports false.
            Humanoid human = model.GetComponentInParent<Humanoid>();
            return human != null && human.InAttack();
        }

        public static void Shutdown()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            ItemManager.OnItemsRegistered -= Synchronize;
            ItemManager.OnItemsRegisteredFejd -= Synchronize;
            JesterAuraFollower.AttackResolver = null;
            // Only the flag is reset; the stored assets and the items dictionary keep their
            // contents.
            initialized = false;
        }

        private static void Register()
        {
            // Unsubscribing before the try means a throw below is never retried; tiers added
            // before the failure stay registered and stay in items.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            try
            {
                GameObject crystal = PrefabManager.Instance.GetPrefab(BaseItemId);
                // A missing base prefab or ItemDrop aborts registration of every tier; the catch
                // only logs.
                if (crystal == null || crystal.GetComponent<ItemDrop>() == null) throw new InvalidOperationException("Actual BattleaxeCrystal prefab unavailable");
                foreach (JesterTier tier in JesterProgression.Tiers)
                {
                    // A prefab already using a tier id aborts that tier and all later ones, since
                    // the throw leaves the loop.
                    if (PrefabManager.Instance.GetPrefab(tier.Id) != null) throw new InvalidOperationException("Jester tier identity already owned: " + tier.Id);
                    CustomItem custom = new CustomItem(tier.Id, BaseItemId);
                    GameObject registeredPrefab = custom.ItemPrefab; ItemDrop registeredDrop = custom.ItemDrop;
                    if (registeredPrefab == null || registeredDrop == null || registeredPrefab == crystal) throw new InvalidOperationException("Independent Jester clone unavailable");
                    // Gives the clone its own copy of the crystal's item data so the name,
                    // description and icon edits below cannot reach the crystal axe;
                    // RequireIndependent checks that no shared data or attack object is still the
                    // same instance.
                    registeredDrop.m_itemData = IndependentData.Copy(crystal.GetComponent<ItemDrop>().m_itemData);
                    // Points dropped items at the clone, so a dropped Jester axe respawns as its
                    // tier instead of as the crystal axe.
                    registeredDrop.m_itemData.m_dropPrefab = registeredPrefab;
                    registeredDrop.m_itemData.m_shared.m_name = tier.Name;
                    registeredDrop.m_itemData.m_shared.m_description = Description(tier);
                    registeredDrop.m_itemData.m_shared.m_icons = new[] { icon };
                    RequireIndependent(registeredDrop.m_itemData.m_shared, crystal.GetComponent<ItemDrop>().m_itemData.m_shared);
                    ReplaceCustomCloneVisual(crystal, registeredPrefab);
                    // Placeholder recipe with no requirements and m_enabled false; the tier is not
                    // craftable until Synchronize fills it from a native recipe.
                    Recipe disabled = ScriptableObject.CreateInstance<Recipe>();
                    disabled.name = "Recipe_" + tier.Id; disabled.m_item = registeredDrop; disabled.m_resources = new Piece.Requirement[0]; disabled.m_enabled = false;
                    custom.Recipe = new CustomRecipe(disabled, false, false);
                    if (!ItemManager.Instance.AddItem(custom)) throw new InvalidOperationException("Jester item registration rejected: " + tier.Id);
                    // Recorded only after AddItem accepted it; Synchronize works only on tiers
                    // stored here.
                    items.Add(tier.Id, custom);
                    Plugin.Info("CHAOS_ITEM registered=" + tier.Id + " independentSharedData=True vanillaUnchanged=True recipePending=True aura=DarkPurpleCosmetic");
                }
            }
            catch (Exception ex) { Plugin.Failure("CHAOS_ITEM_UNAVAILABLE", ex); }
        }
        /// <summary>
        /// The first tier (no Previous) gets a reforge hint; later tiers cut the "Chaos Battleaxe —
        /// " prefix from their name, so "Chaos Battleaxe — Plains" yields "Reforged for Plains."
        /// Substring throws for a later tier whose name is shorter than that prefix.
        /// </summary>
        private static string Description(JesterTier tier)
        {
            return "A two-handed Jester battleaxe with dark-purple blade energy. " + (tier.Previous == null ? "Reforge it with later-biome resources to progress." : "Reforged for " + tier.Name.Substring("Chaos Battleaxe — ".Length) + ". Reforging consumes the previous tier and starts this tier at quality 1.");
        }

        /// <summary>
        /// Throws when either argument is null, both are the same object, or a primary or secondary
        /// attack that is non-null in the source is the same instance in ours; attacks null in the
        /// source are not compared.
        /// </summary>
        public static void RequireIndependent(ItemDrop.ItemData.SharedData ours, ItemDrop.ItemData.SharedData source)
        {
            if (ours == null || source == null || ReferenceEquals(ours, source)
                || (source.m_attack != null && ReferenceEquals(ours.m_attack, source.m_attack))
                || (source.m_secondaryAttack != null && ReferenceEquals(ours.m_secondaryAttack, source.m_secondaryAttack))) throw new InvalidOperationException("SharedData/Attack alias in custom item");
        }

        /// <summary>
        /// Swaps the clone's attach/default mesh and materials for the bundle art and silences four
        /// named effect children on the clone only. Every check runs before the first change at the
        /// mesh assignment, so a throw leaves the clone untouched.
        /// </summary>
        private static void ReplaceCustomCloneVisual(GameObject source, GameObject target)
        {
            Transform nativeSource = source.transform.Find("attach/default"), nativeTarget = target.transform.Find("attach/default");
            // Target and source must have distinct attach/default transforms, and the target must
            // be named after a tier id.
            if (nativeSource == null || nativeTarget == null || nativeTarget == nativeSource || !JesterProgression.Matches(target.name)) throw new InvalidOperationException("Exact independent attach/default required");
            MeshFilter filter = nativeTarget.GetComponent<MeshFilter>(); MeshRenderer renderer = nativeTarget.GetComponent<MeshRenderer>();
            MeshFilter visualFilter = visual.GetComponent<MeshFilter>(); MeshRenderer visualRenderer = visual.GetComponent<MeshRenderer>();
            // A skinned renderer under the target is rejected, since only the MeshFilter mesh is
            // replaced.
            if (filter == null || renderer == null || visualFilter == null || visualRenderer == null || nativeTarget.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length != 0) throw new InvalidOperationException("Exact rigid native/custom renderers required");
            MeshFilter sourceFilter = nativeSource.GetComponent<MeshFilter>();
            Mesh expectedSource = sourceFilter == null ? null : sourceFilter.sharedMesh;
            // The source mesh must be readable, have exactly the expected vertex count and match
            // both stored vertex and triangle hashes; any other installed mesh aborts the swap.
            if (expectedSource == null || !expectedSource.isReadable || expectedSource.vertexCount != 1110 || AssetContract.VertexHash(expectedSource.vertices) != "6C72051F7476C62CD5047CEFA768AC038C9BBE52FA605BA58D47A8EC2E75D2C4" || AssetContract.TriangleHash(expectedSource.triangles) != "A18088D791CFBA5F1C224C322B3D6466BD2E9A839C743C13C740CBC6CC814DD0") throw new InvalidOperationException("Installed native Crystal source mesh identity differs");
            List<Transform> visualOwners = new List<Transform>();
            // Each child must exist on both prefabs as separate objects; their renderers, lights
            // and particles are turned off further down.
            foreach (string name in new[] { "UpgraderGlow", "equiped", "Point Light", "flare" })
            {
                Transform owned = target.transform.Find("attach/" + name); Transform sourceOwner = source.transform.Find("attach/" + name);
                if (owned == null || sourceOwner == null || owned == sourceOwner) throw new InvalidOperationException("Crystal effect ownership absent " + name);
                visualOwners.Add(owned);
            }
            if (nativeTarget.GetComponent<BoxCollider>() == null || nativeSource.GetComponent<BoxCollider>() == null) throw new InvalidOperationException("Native collider identity absent");
            contract.RequireMesh(visualFilter.sharedMesh);
            // Passing null to SetPropertyBlock clears per-renderer overrides carried over from the
            // clone, so the bundle materials render with their own values.
            filter.sharedMesh = visualFilter.sharedMesh; renderer.sharedMaterials = visualRenderer.sharedMaterials; renderer.SetPropertyBlock(null);
            JesterAuraFollower follower = nativeTarget.gameObject.AddComponent<JesterAuraFollower>();
            follower.AuraTemplate = aura;
            // The hidden renderers and lights are handed to the follower together with the aura
            // template.
            follower.ReplacedNativeRenderers = visualOwners.SelectMany(t => t.GetComponentsInChildren<Renderer>(true)).ToArray();
            follower.ReplacedNativeLights = visualOwners.SelectMany(t => t.GetComponentsInChildren<Light>(true)).ToArray();
            foreach (Renderer replaced in follower.ReplacedNativeRenderers) replaced.enabled = false;
            foreach (Light replaced in follower.ReplacedNativeLights) replaced.enabled = false;
            foreach (ParticleSystem particles in visualOwners.SelectMany(t => t.GetComponentsInChildren<ParticleSystem>(true)))
            {
                // The emission module is a handle onto the system, so disabling it on the local
                // variable affects the particles; StopEmittingAndClear with children true also
                // removes particles already alive.
                var emission = particles.emission; emission.enabled = false; particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }

        /// <summary>
        /// Throws unless prefab, ItemDrop, item data and shared data all exist, so callers can read
        /// m_itemData.m_shared directly.
        /// </summary>
        private static ItemDrop RequireDrop(ObjectDB db, string id)
        {
            GameObject prefab = db.GetItemPrefab(id);
            ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) throw new InvalidOperationException("Installed item source absent " + id);
            return drop;
        }

        /// <summary>
        /// Returns silently until ObjectDB and its recipe list exist. Each tier has its own try, so
        /// one missing source disables only that tier and the loop continues.
        /// </summary>
        private static void Synchronize()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_recipes == null) return;
            foreach (JesterTier tier in JesterProgression.Tiers)
            {
                CustomItem custom;
                if (!items.TryGetValue(tier.Id, out custom)) continue;
                Recipe recipe = custom.Recipe != null ? custom.Recipe.Recipe : null;
                try
                {
                    if (recipe == null) throw new InvalidOperationException("Owned recipe absent");
                    // Disabled first so any throw below leaves the tier uncraftable; only the
                    // native recipe's flag at the end can turn it back on.
                    recipe.m_enabled = false;
                    ItemDrop.ItemData.SharedData crystal = RequireDrop(db, BaseItemId).m_itemData.m_shared;
                    ItemDrop.ItemData.SharedData source = RequireDrop(db, tier.StatsSource).m_itemData.m_shared;
                    ItemDrop tierDrop = RequireDrop(db, tier.Id);
                    ItemDrop.ItemData.SharedData chop = tier.ChopSource == null ? null : RequireDrop(db, tier.ChopSource).m_itemData.m_shared;
                    // Stats are rebuilt from the crystal base on every run, so repeated
                    // synchronization does not stack changes.
                    ItemDrop.ItemData.SharedData statData = JesterProgression.CreateStats(crystal, source, chop);
                    statData.m_name = tier.Name; statData.m_description = Description(tier);
                    statData.m_icons = new[] { icon };
                    RequireIndependent(statData, crystal);
                    tierDrop.m_itemData.m_shared = statData;
                    // Matches by result item name among recipes with ingredients; none or several
                    // matches throw.
                    Recipe[] native = db.m_recipes.Where(r => r && r.m_item && r.m_item.name == tier.RecipeSource && r.m_resources != null && r.m_resources.Length != 0).ToArray();
                    if (native.Length != 1) throw new InvalidOperationException("Exact native recipe required: " + tier.RecipeSource + " matches=" + native.Length);
                    Recipe nativeRecipe = native[0];
                    // Rejects a recipe with no station, a station level below 1, one-ingredient
                    // mode, an output amount other than 1, or any requirement lacking an item.
                    if (nativeRecipe.m_craftingStation == null || nativeRecipe.m_minStationLevel < 1 || nativeRecipe.m_requireOnlyOneIngredient
                        || nativeRecipe.m_amount != 1 || nativeRecipe.m_resources.Any(r => r == null || r.m_resItem == null)) throw new InvalidOperationException("Native recipe/station evidence incomplete");
                    ItemDrop previousDrop = tier.Previous == null ? null : RequireDrop(db, tier.Previous);
                    IndependentData.CopyRecipe(nativeRecipe, recipe, tierDrop);
                    // For the Plains tier this gives one ObtaTec followed by a copy of
                    // BattleaxeBlackmetal's ingredients; the first tier gets only the copied
                    // ingredients.
                    recipe.m_resources = JesterProgression.ReforgeRequirements(nativeRecipe.m_resources, previousDrop);
                    // Reforged tiers always have this flag cleared whatever the native recipe
                    // held; the first tier keeps the copied value.
                    if (previousDrop != null) recipe.m_noCraftOnlyUpgrade = false;
                    // Follows the native recipe, so a disabled native recipe keeps this tier
                    // disabled.
                    recipe.m_enabled = nativeRecipe.m_enabled;
                    Plugin.Info("CHAOS_RECIPE item=" + tier.Id + " source=" + tier.RecipeSource + " stats=" + tier.StatsSource + " previous=" + (tier.Previous ?? "none") + " qualityMax=" + statData.m_maxQuality + " station=" + recipe.m_craftingStation.name + " minLevel=" + recipe.m_minStationLevel + " qualityResetsOnReforge=True vanillaModified=False enabled=" + recipe.m_enabled);
                }
                catch (Exception ex)
                {
                    // Recipe is null only when the owned recipe itself is missing; otherwise any
                    // failure leaves the tier uncraftable.
                    if (recipe != null) recipe.m_enabled = false;
                    Plugin.Failure("CHAOS_TIER_UNAVAILABLE item=" + tier.Id, ex);
                }
            }
        }
    }

    /// <summary>
    /// Immutable tier description: Id is the prefab name, Name the display name, StatsSource and
    /// RecipeSource are item ids read by Synchronize, Previous is the tier consumed when reforging,
    /// and ChopSource is an optional item whose chop damage is used.
    /// </summary>
    public sealed class JesterTier
    {
        public readonly string Id, Name, StatsSource, RecipeSource, ChopSource, Previous;

        public JesterTier(string id, string name, string stats, string recipe, string previous = null, string chop = null)
        { Id = id; Name = name; StatsSource = stats; RecipeSource = recipe; Previous = previous; ChopSource = chop; }
    }

    public static class JesterProgression
    {
        /// <summary>
        /// Each Previous names the entry before it, and Register creates tiers in this order. Only
        /// the Ashlands entry has a ChopSource.
        /// </summary>
        public static readonly JesterTier[] Tiers = new[]
        {
            new JesterTier("ObtaTec", "Chaos Battleaxe", "BattleaxeCrystal", "BattleaxeCrystal"),
            new JesterTier("ObtaTec_Plains", "Chaos Battleaxe — Plains", "BattleaxeBlackmetal", "BattleaxeBlackmetal", "ObtaTec"),
            new JesterTier("ObtaTec_Mistlands", "Chaos Battleaxe — Mistlands", "BattleaxeSkullSplittur", "BattleaxeSkullSplittur", "ObtaTec_Plains"),
            new JesterTier("ObtaTec_Ashlands", "Chaos Battleaxe — Ashlands", "THSwordSlayer", "THSwordSlayer", "ObtaTec_Mistlands", "AxeBerzerkr"),
            new JesterTier("ObtaTec_DeepNorth", "Chaos Battleaxe — Deep North", "BattleaxeGold", "BattleaxeGold", "ObtaTec_Ashlands")
        };

        /// <summary>
        /// Exact ordinal match against tier ids; null returns false.
        /// </summary>
        public static bool Matches(string id)
        { return id != null && Tiers.Any(t => string.Equals(t.Id, id, StringComparison.Ordinal)); }

        /// <summary>
        /// Starts from a copy of the crystal data, so attacks and all fields not listed keep the
        /// crystal's values, then takes damage, quality, durability, block, deflection, timed-block
        /// bonus and tool tier from the tier source, with chop damage optionally from a third item.
        /// </summary>
        public static ItemDrop.ItemData.SharedData CreateStats(ItemDrop.ItemData.SharedData crystal, ItemDrop.ItemData.SharedData tier, ItemDrop.ItemData.SharedData chop = null)
        {
            if (crystal == null || tier == null) throw new InvalidOperationException("Verified Crystal and tier stats required");
            ItemDrop.ItemData.SharedData result = IndependentData.Copy(crystal);
            JesterItem.RequireIndependent(result, crystal);
            result.m_damages = tier.m_damages; result.m_damagesPerLevel = tier.m_damagesPerLevel;
            result.m_maxQuality = tier.m_maxQuality; result.m_maxDurability = tier.m_maxDurability; result.m_durabilityPerLevel = tier.m_durabilityPerLevel;
            result.m_blockPower = tier.m_blockPower; result.m_blockPowerPerLevel = tier.m_blockPowerPerLevel;
            result.m_deflectionForce = tier.m_deflectionForce; result.m_deflectionForcePerLevel = tier.m_deflectionForcePerLevel;
            result.m_timedBlockBonus = tier.m_timedBlockBonus; result.m_toolTier = tier.m_toolTier;
            if (chop != null) { result.m_damages.m_chop = chop.m_damages.m_chop; result.m_damagesPerLevel.m_chop = chop.m_damagesPerLevel.m_chop; }
            // Quality below 1, durability of 0 or less, or slash damage of 0 or less means the
            // source stats are unusable, and the tier is not built.
            if (result.m_maxQuality < 1 || result.m_maxDurability <= 0f || result.m_damages.m_slash <= 0f) throw new InvalidOperationException("Native progression stats unavailable");
            return result;
        }

        /// <summary>
        /// Returns a copy of the native ingredients; with a previous tier it puts one extra
        /// requirement first: one previous item, no per-level amount, m_recover false. Three native
        /// entries become four.
        /// </summary>
        public static Piece.Requirement[] ReforgeRequirements(Piece.Requirement[] native, ItemDrop previous)
        {
            if (native == null || native.Length == 0) throw new InvalidOperationException("Native recipe evidence required");
            Piece.Requirement[] copy = IndependentData.Copy(native);
            if (previous == null) return copy;
            return (new[] { new Piece.Requirement { m_resItem = previous, m_amount = 1, m_amountPerLevel = 0,
                m_extraAmountOnlyOneIngredient = 0, m_upgraderResource = false, m_recover = false } }).Concat(copy).ToArray();
        }
    }
}
