/*
 * Replaces a Valheim player's body renderer with a second SkinnedMeshRenderer that reuses the
 * native bone transforms, so the native Animator moves both meshes and no pose is copied.
 * ZalriroAppearance checks each LateUpdate whether its VisEquipment is selected. When it is, it
 * builds the replacement once the bones resolve and a material can be derived from the body's own
 * Custom/Player material, then hides the native body, hair and beard, recording their prior
 * states. Each override is tracked by an owns flag so RestoreSelectionState, OnDisable, OnDestroy
 * and FailToNative can undo exactly what was changed, and any exception falls back to the native
 * body with a delayed retry. SwapStateSnapshot records a player's transform, velocity, animation
 * state, bone and socket matrices, selected fields, equipment instances and inventory items, and
 * Matches reports whether every one of them is still identical.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace NH_Zalriro
{
    /// <summary>
    /// Swaps Valheim's native body renderer for a replacement skinned renderer
    /// bound directly to the native bones. Native Animator, avatar,
    /// controller and sockets remain intact. Animation
    /// state is compared only; it is never copied or written. A failed render-swap
    /// refresh restores the native player for that object.
    /// </summary>
    public sealed class ZalriroAppearance : MonoBehaviour
    {
        internal bool LegacySlotCompatibility;
        /// <summary>
        /// Host object of the replacement renderer, or null when none exists. It is created
        /// inactive, and only RefreshAppearance activates it.
        /// </summary>
        private GameObject visual;
        /// <summary>
        /// Per-instance copy of the native Player material made by BuildNativeCandidate. This
        /// component owns it and destroys it with the visual or after a failed build.
        /// </summary>
        private Material nativeCandidate;
        /// <summary>
        /// The body renderer the replacement was built against. It is compared with ve.m_bodyModel
        /// each frame to detect the body being replaced.
        /// </summary>
        private SkinnedMeshRenderer nativeSkin;
        /// <summary>
        /// The resolved native bones given to the replacement, kept only so ComparisonState can
        /// report their count.
        /// </summary>
        private Transform[] boundBones;
        /// <summary>
        /// The animator the replacement was bound with, and the culling mode it had before
        /// KeepAnimationSourceRunning changed it.
        /// </summary>
        private Animator animationSource; private AnimatorCullingMode originalCullingMode;
        /// <summary>
        /// Fallback source for the model index when the equipment has no network view or ZDO.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, int> comparisonModel =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_modelIndex");
        private static readonly AccessTools.FieldRef<VisEquipment, ZNetView> comparisonNview =
            AccessTools.FieldRefAccess<VisEquipment, ZNetView>("m_nview");
        /// <summary>
        /// True only while this component has changed the animator's culling mode, so a restore
        /// never touches a mode it did not set.
        /// </summary>
        private bool ownsCullingOverride;
        /// <summary>
        /// When comparisonVanilla is set, RefreshAppearance shows the native body and hides the
        /// replacement while keeping it bound; RestoreSelectionState clears the flag.
        /// </summary>
        private bool ownsBodyVisibility; private bool originalBodyEnabled; private bool comparisonVanilla;
        /// <summary>
        /// Reflection handle for Character.m_animator, looked up over public and non-public
        /// instance fields. If it is not found, CachedAnimator returns null.
        /// </summary>
        private static readonly FieldInfo nativeAnimatorField =
            typeof(Character).GetField("m_animator",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        /// <summary>
        /// Direct accessors for the hair and beard instances the equipment currently shows;
        /// HideVanillaHair reads them every selected frame.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> fHair =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_hairItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> fBeard =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_beardItemInstance");
        /// <summary>
        /// Hair and beard objects this component has hidden, their activeSelf before hiding, and
        /// whether each is currently owned; HideAdornment and RestoreAdornment keep these in step.
        /// </summary>
        private GameObject ownedHair;
        private GameObject ownedBeard;
        private bool hairOriginalActive;
        private bool beardOriginalActive;
        private bool ownsHair;
        private bool ownsBeard;
        /// <summary>
        /// Realtime before which no new binding is tried: set 2 seconds ahead on each creation
        /// attempt and 5 seconds ahead after a failure.
        /// </summary>
        private float nextBindingAttempt;

        private Animator CachedAnimator()
        {
            // Takes the animator stored on the nearest Character on this object or a parent, not
            // any Animator component, so binding follows the character's own field.
            Character character = GetComponentInParent<Character>();
            return character != null && nativeAnimatorField != null
                ? nativeAnimatorField.GetValue(character) as Animator : null;
        }

        private void LateUpdate()
        {
            // Runs after every Update of the frame. Any exception from the refresh goes to
            // FailToNative, which puts the native body back.
            try { RefreshAppearance(); }
            catch (Exception ex) { FailToNative(ex); }
        }

        internal void RefreshAppearance()
        {
            VisEquipment ve = GetComponent<VisEquipment>();
            // When there is no equipment or it is not selected, every override is undone. The
            // replacement is only hidden, not destroyed, so reselecting can reuse it.
            if (ve == null || !ZalriroBody.IsSelected(ve))
            {
                RestoreSelectionState();
                if (visual != null && visual.activeSelf) visual.SetActive(false);
                return;
            }
            Animator authoritativeAnimator = CachedAnimator();
            // If the native body renderer or the character's animator changed since binding, the
            // replacement's bones may belong to the old hierarchy, so it is torn down and rebuilt
            // below.
            if (visual != null && (nativeSkin != ve.m_bodyModel
                || animationSource != authoritativeAnimator))
            {
                RestoreSelectionState();
                DestroyVisual();
            }
            if (visual == null)
            {
                // Throttles rebuilds. With nextBindingAttempt at 10.0 and the clock at 9.5, this
                // frame returns with the native body still shown. At 10.0 an attempt runs and
                // moves the next one to 12.0.
                if (Time.realtimeSinceStartup < nextBindingAttempt)
                {
                    return;
                }
                // Set before the attempt, so a refused CreateVisual also waits the 2 seconds.
                nextBindingAttempt = Time.realtimeSinceStartup + 2f;
                if (!CreateVisual(ve, authoritativeAnimator))
                {
                    return;
                }
            }
            // Called every frame, but it changes the culling mode only once per selection, because
            // it returns early while ownsCullingOverride is set.
            KeepAnimationSourceRunning(authoritativeAnimator);
            // In comparison mode, the native body, hair and beard are shown again while the
            // culling override and the bound replacement are kept.
            if (comparisonVanilla)
            {
                RestoreBodyAndHairVisibility();
                if (visual.activeSelf) visual.SetActive(false);
                return;
            }
            if (!visual.activeSelf) visual.SetActive(true);
            // The native enabled state is captured only on the first owned frame. Later frames,
            // which see it already disabled, cannot overwrite the value to restore.
            if (!ownsBodyVisibility)
            {
                originalBodyEnabled = nativeSkin.enabled;
                ownsBodyVisibility = true;
            }
            // Disabled every frame rather than once, so a re-enable elsewhere is reverted on the
            // next LateUpdate.
            nativeSkin.enabled = false;
            HideVanillaHair(ve);
        }

        /// <summary>
        /// Works in order: bones, then material, then the GameObject. A refusal at either of the
        /// first two steps returns false before anything is created or the native body is touched.
        /// </summary>
        private bool CreateVisual(VisEquipment ve, Animator driver)
        {
            SkinnedMeshRenderer template = Plugin.TemplateSkin;
            Transform[] verified;
            string verificationFailure;
            // Resolves the template's bones against the native body and animator. On refusal the
            // reason is logged and nothing is created.
            if (!NativeSkinBinding.Resolve(template, ve.m_bodyModel, driver,
                    out verified, out verificationFailure))
            {
                Plugin.Log.LogWarning("SYLERIO Author v2: native binding refused before renderer reassignment: " + verificationFailure);
                return false;
            }
            Material nativeMaterial;
            try { nativeMaterial = BuildNativeCandidate(ve); }
            catch (Exception ex)
            {
                // The partial material copy is destroyed because BuildNativeCandidate returns any
                // cached copy as is. The next attempt therefore starts again from the native
                // material.
                if (nativeCandidate != null) { UnityEngine.Object.Destroy(nativeCandidate); nativeCandidate = null; }
                Plugin.Log.LogWarning("SYLERIO Author: C/D production material not ready; native body retained for retry: " + ex.Message);
                return false;
            }
            nativeSkin = ve.m_bodyModel;
            // Assigned to visual at once, so DestroyVisual can remove it even if a later step
            // throws. It stays inactive until RefreshAppearance enables it.
            GameObject go = new GameObject("NH_VLCEAuthor_Body");
            go.SetActive(false); visual = go;
            // Placed beside the native body with the same local transform, so both meshes sit in
            // one space relative to the shared bones.
            go.transform.SetParent(nativeSkin.transform.parent, false);
            go.transform.localPosition = nativeSkin.transform.localPosition;
            go.transform.localRotation = nativeSkin.transform.localRotation;
            go.transform.localScale = nativeSkin.transform.localScale;
            SkinnedMeshRenderer smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = Plugin.SourceMesh;
            smr.sharedMaterial = nativeMaterial;
            // These are the native transforms themselves, so the character's animator moves this
            // mesh with no per-frame copying.
            smr.bones = verified;
            smr.rootBone = nativeSkin.rootBone;
            // Bounds come from the template, and updateWhenOffscreen recomputes them each frame so
            // the mesh is not culled on stale bounds. Bone4 allows up to four bone weights per
            // vertex.
            smr.localBounds = template.localBounds;
            smr.quality = SkinQuality.Bone4; smr.updateWhenOffscreen = true;
            boundBones = verified;
            // Remembered for change detection in RefreshAppearance and PrepareAuthorVisual, and
            // for culling restore.
            animationSource = driver;
            Plugin.Log.LogInfo("SYLERIO Author v2: verified direct native binding " + verified.Length.ToString() + "/" + template.bones.Length.ToString() + " root=" + smr.rootBone.name + ". Native Animator, Avatar, controller and sockets retained. No pose-copy loop.");
            Plugin.Log.LogInfo("SYLERIO Author: automatic C/D material assigned to normal renderer " + smr.GetInstanceID().ToString() + " shader=" + nativeMaterial.shader.name + " queue=" + nativeMaterial.renderQueue.ToString() + " pairedBaseAtlas=True normals=" + smr.sharedMesh.normals.Length.ToString() + " tangents=" + smr.sharedMesh.tangents.Length.ToString() + " visibilityOnly=True");
            return true;
        }

        private void DestroyVisual()
        {
            // Deactivated before Destroy because Unity destroys at the end of the frame.
            // Deactivating hides the object at once.
            if (visual != null) { visual.SetActive(false); UnityEngine.Object.Destroy(visual); visual = null; }
            if (nativeCandidate != null) { UnityEngine.Object.Destroy(nativeCandidate); nativeCandidate = null; }
            boundBones = null;
        }

        /// <summary>
        /// Copies the first supported Custom/Player material on the native body, keeping its shader
        /// and settings. It then clears every 2D texture and points the main, chest and legs slots
        /// at the IsolationBase _MainTex atlas. Later calls return the cached copy until it is
        /// destroyed.
        /// </summary>
        private Material BuildNativeCandidate(VisEquipment equipment)
        {
            if (nativeCandidate != null) return nativeCandidate;
            Material nativeSource = null;
            Material[] shared = equipment.m_bodyModel.sharedMaterials;
            for (int i = 0; i < shared.Length; i++)
            {
                if (shared[i] != null && shared[i].shader != null
                    && shared[i].shader.name == "Custom/Player"
                    && shared[i].shader.isSupported) { nativeSource = shared[i]; break; }
            }
            // Thrown errors here and below are caught by CreateVisual, which keeps the native body
            // and retries later.
            if (nativeSource == null) throw new InvalidOperationException("Actual native body has no supported Custom/Player material.");
            Material source = Plugin.IsolationBase;
            Texture texture = source != null && source.HasProperty("_MainTex") ? source.GetTexture("_MainTex") : null;
            if (texture == null) throw new InvalidOperationException("Correctly paired v2 base atlas missing from B material.");
            nativeCandidate = new Material(nativeSource); nativeCandidate.name = "SELVOLIN VLCE author native Player";
            // Clears every 2D texture property first, so no skin or armor texture from the source
            // survives; only the slots set below end up with textures.
            for (int i = 0; i < nativeCandidate.shader.GetPropertyCount(); i++)
                if (nativeCandidate.shader.GetPropertyType(i) == UnityEngine.Rendering.ShaderPropertyType.Texture
                    && nativeCandidate.shader.GetPropertyTextureDimension(i) == UnityEngine.Rendering.TextureDimension.Tex2D)
                    nativeCandidate.SetTexture(nativeCandidate.shader.GetPropertyName(i), null);
            // All three slots get the same atlas with unit scale and zero offset. A shader lacking
            // any of them throws, leaving the partial copy for CreateVisual to destroy.
            foreach (string name in new[] { "_MainTex", "_ChestTex", "_LegsTex" })
            {
                if (!nativeCandidate.HasProperty(name)) throw new InvalidOperationException("Native Player lacks " + name);
                nativeCandidate.SetTexture(name, texture); nativeCandidate.SetTextureScale(name, Vector2.one); nativeCandidate.SetTextureOffset(name, Vector2.zero);
            }
            // White tints leave the atlas colors unmultiplied; tint properties the shader lacks
            // are skipped.
            foreach (string c in new[] { "_Color", "_SkinColor", "_ChestColor", "_LegsColor" }) if (nativeCandidate.HasProperty(c)) nativeCandidate.SetColor(c, Color.white);
            // Normal and emission maps are removed and emission turned off. Glossiness is set to
            // 0.2 and the metal properties to 0, skipping any the shader lacks.
            foreach (string n in new[] { "_BumpMap", "_SkinBumpMap", "_ChestBumpMap", "_LegsBumpMap", "_EmissionMap" }) if (nativeCandidate.HasProperty(n)) nativeCandidate.SetTexture(n, null);
            if (nativeCandidate.HasProperty("_EmissionColor")) nativeCandidate.SetColor("_EmissionColor", Color.black);
            nativeCandidate.DisableKeyword("_EMISSION"); SetFloat(nativeCandidate, "_Glossiness", 0.2f); SetFloat(nativeCandidate, "_MetalGlossiness", 0f); SetFloat(nativeCandidate, "_MetalGloss", 0f); SetFloat(nativeCandidate, "_Metallic", 0f);
            return nativeCandidate;
        }
        private static void SetFloat(Material material, string property, float value)
        {
            // Skips properties the shader does not declare, so one helper serves shader variants
            // with different property names.
            if (material.HasProperty(property)) material.SetFloat(property, value);
        }

        private void KeepAnimationSourceRunning(Animator source)
        {
            // With the native body renderer disabled, a culling mode other than AlwaysAnimate
            // could stop or reduce animation when Unity judges the character unseen. AlwaysAnimate
            // keeps the shared bones moving.
            if (source == null || ownsCullingOverride) return;
            animationSource = source;
            originalCullingMode = source.cullingMode;
            // An animator already at AlwaysAnimate is left unowned, so a later restore will not
            // change it.
            if (originalCullingMode == AnimatorCullingMode.AlwaysAnimate) return;
            source.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            ownsCullingOverride = true;
            Plugin.Log.LogInfo("SYLERIO Author v2: native animation culling " + originalCullingMode.ToString() + " -> AlwaysAnimate while selected.");
        }

        private void RestoreSelectionState()
        {
            try
            {
                // The culling mode is restored only if it is still AlwaysAnimate, and the body
                // only if it is still disabled, so later changes by other code are kept. The
                // finally block clears ownership and restores hair and beard even if a restore
                // throws.
                if (ownsCullingOverride && animationSource != null
                    && animationSource.cullingMode == AnimatorCullingMode.AlwaysAnimate)
                    animationSource.cullingMode = originalCullingMode;
                if (ownsBodyVisibility && nativeSkin != null && !nativeSkin.enabled)
                    nativeSkin.enabled = originalBodyEnabled;
            }
            finally
            {
                ownsCullingOverride = false;
                ownsBodyVisibility = false;
                comparisonVanilla = false;
                RestoreAdornment(ref ownedHair, ref ownsHair, hairOriginalActive);
                RestoreAdornment(ref ownedBeard, ref ownsBeard, beardOriginalActive);
            }
        }
        private void OnDisable()
        {
            // The replacement is hidden but kept for reuse when the component is re-enabled;
            // OnDestroy destroys it.
            RestoreSelectionState();
            if (visual != null) visual.SetActive(false);
        }
        private void OnDestroy()
        {
            RestoreSelectionState();
            DestroyVisual();
        }
        private static void RestoreAdornment(
            ref GameObject item, ref bool owns, bool originallyActive)
        {
            // Sets an owned item back to its recorded active state, then forgets it. An item
            // already destroyed is simply dropped.
            if (owns && item != null) item.SetActive(originallyActive);
            item = null; owns = false;
        }
        private static void HideAdornment(
            GameObject current, ref GameObject item, ref bool owns,
            ref bool originallyActive)
        {
            // If the equipment now shows a different object, for example new hair B replacing A, A
            // goes back to its recorded state. B's current activeSelf is then recorded and B is
            // kept inactive. A null current object leaves nothing owned.
            if (item != current) RestoreAdornment(ref item, ref owns, originallyActive);
            if (current == null) return;
            if (!owns)
            {
                item = current;
                originallyActive = current.activeSelf;
                owns = true;
            }
            if (current.activeSelf) current.SetActive(false);
        }
        private void HideVanillaHair(VisEquipment ve)
        {
            // Reads the live hair and beard instances through the reflected fields, so newly
            // equipped adornments are caught on the next frame.
            HideAdornment(fHair(ve), ref ownedHair, ref ownsHair,
                ref hairOriginalActive);
            HideAdornment(fBeard(ve), ref ownedBeard, ref ownsBeard,
                ref beardOriginalActive);
        }
        private void RestoreBodyAndHairVisibility()
        {
            // Undoes the body, hair and beard hiding only. The culling override and
            // comparisonVanilla stay as they are.
            if (ownsBodyVisibility && nativeSkin != null && !nativeSkin.enabled)
                nativeSkin.enabled = originalBodyEnabled;
            ownsBodyVisibility = false;
            RestoreAdornment(ref ownedHair, ref ownsHair, hairOriginalActive);
            RestoreAdornment(ref ownedBeard, ref ownsBeard, beardOriginalActive);
        }
        private int ComparisonModelIndex(VisEquipment ve)
        {
            // Prefers the model index stored in the network ZDO, which is 0 when the key is
            // absent. It falls back to VisEquipment's own field when there is no view or ZDO.
            ZNetView view = comparisonNview(ve);
            if (view != null && view.GetZDO() != null)
                return view.GetZDO().GetInt(ZDOVars.s_modelIndex, 0);
            return comparisonModel(ve);
        }
        private string ComparisonState(VisEquipment ve)
        {
            // Builds a one-line description of the binding. Missing objects appear as instance id
            // 0, and the state hash and time come from layer 0, or from a default
            // AnimatorStateInfo when there is no animator. "R" prints the float so that it
            // round-trips.
            SkinnedMeshRenderer zalriro = visual != null
                ? visual.GetComponent<SkinnedMeshRenderer>() : null;
            Animator authority = animationSource;
            AnimatorStateInfo state = authority != null
                ? authority.GetCurrentAnimatorStateInfo(0) : default(AnimatorStateInfo);
            return "mode=" + (comparisonVanilla ? "Vanilla" : "ZalriroV2")
                + " selectedModel=" + ComparisonModelIndex(ve).ToString()
                + " nativeRenderer=" + (nativeSkin != null ? nativeSkin.GetInstanceID() : 0).ToString()
                + " nativeEnabled=" + (nativeSkin != null && nativeSkin.enabled).ToString()
                + " ZalriroRenderer=" + (zalriro != null ? zalriro.GetInstanceID() : 0).ToString()
                + " ZalriroEnabled=" + (zalriro != null && zalriro.enabled && visual.activeSelf).ToString()
                + " animator=" + (authority != null ? authority.GetInstanceID() : 0).ToString()
                + " controller=" + (authority != null && authority.runtimeAnimatorController != null ? authority.runtimeAnimatorController.GetInstanceID() : 0).ToString()
                + " avatar=" + (authority != null && authority.avatar != null ? authority.avatar.GetInstanceID() : 0).ToString()
                + " state=" + state.fullPathHash.ToString()
                + " normalizedTime=" + state.normalizedTime.ToString("R")
                + " nativeBones=" + (boundBones != null ? boundBones.Length : 0).ToString()
                + " culling=" + (authority != null ? authority.cullingMode.ToString() : "none");
        }
        internal bool PrepareAuthorVisual()
        {
            // Unlike RefreshAppearance, this ignores selection and the retry timer and needs
            // Plugin.Ready and an animator. It returns true when a bound replacement exists
            // afterwards, but neither shows it nor hides the native body.
            try
            {
                VisEquipment ve = GetComponent<VisEquipment>();
                Animator authoritative = CachedAnimator();
                if (ve == null || authoritative == null || !Plugin.Ready) return false;
                if (visual != null && (nativeSkin != ve.m_bodyModel
                    || animationSource != authoritative))
                {
                    RestoreSelectionState();
                    DestroyVisual();
                }
                return visual != null || CreateVisual(ve, authoritative);
            }
            catch (Exception ex)
            {
                FailToNative(ex);
                return false;
            }
        }

        private void FailToNative(Exception ex)
        {
            // Returns everything to native and blocks rebinding for 5 seconds, longer than the
            // normal 2-second retry.
            RestoreSelectionState();
            DestroyVisual();
            nextBindingAttempt = Time.realtimeSinceStartup + 5f;
            Plugin.Log.LogWarning("SYLERIO Author: appearance failed; native player retained: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Captures the native actor state (transform, animation, bones, sockets,
    /// equipment and inventory) so it can later be compared for exact equality.
    /// </summary>
    internal sealed class SwapStateSnapshot
    {
        private readonly Player player;
        private readonly VisEquipment equipment;
        private readonly ZNetView view;
        private readonly ZDO state;
        /// <summary>
        /// Zero when the player has no ZDO, matching the check in Matches, which then skips the
        /// owner test.
        /// </summary>
        private readonly long owner;
        private readonly float health;
        private readonly Vector3 position;
        private readonly Quaternion rotation;
        private readonly Rigidbody body;
        private readonly Vector3 velocity;
        private readonly Animator animator;
        private readonly Avatar avatar;
        private readonly RuntimeAnimatorController controller;
        private readonly AnimatorStateInfo animation;
        private readonly Transform[] bones;
        /// <summary>
        /// World matrices of each body bone at capture time, compared exactly in Matches.
        /// </summary>
        private readonly Matrix4x4[] matrices;
        /// <summary>
        /// Player field values found by name; names missing on the runtime type are left out and
        /// never checked.
        /// </summary>
        private readonly Dictionary<FieldInfo, object> values =
            new Dictionary<FieldInfo, object>();
        private readonly Dictionary<FieldInfo, object> equipmentValues =
            new Dictionary<FieldInfo, object>();
        /// <summary>
        /// Element-by-element copies of enumerable equipment fields, so a change in contents is
        /// caught even when the collection object stays the same.
        /// </summary>
        private readonly Dictionary<FieldInfo, System.Collections.Generic.List<object>> equipmentLists =
            new Dictionary<FieldInfo, System.Collections.Generic.List<object>>();
        /// <summary>
        /// World matrix of each socket transform at capture time, keyed by the transform.
        /// </summary>
        private readonly Dictionary<Transform, Matrix4x4> sockets =
            new Dictionary<Transform, Matrix4x4>();
        private static readonly string[] socketFields = { "m_leftHand",
            "m_rightHand", "m_helmet", "m_backShield", "m_backMelee",
            "m_backTwohandedMelee", "m_backBow", "m_backTool",
            "m_backAtgeir" };
        private static readonly string[] equipmentFields = { "m_leftItemInstance",
            "m_rightItemInstance", "m_helmetItemInstance", "m_leftBackItemInstance",
            "m_rightBackItemInstance", "m_chestItemInstances",
            "m_legItemInstances", "m_shoulderItemInstances",
            "m_utilityItemInstances", "m_trinketItemInstances" };
        private readonly object inventory;
        private readonly System.Collections.Generic.List<object> items;
        /// <summary>
        /// Player fields checked by value; they are looked up on the player's runtime type and its
        /// base types.
        /// </summary>
        private static readonly string[] fields = { "m_leftItem",
            "m_rightItem", "m_chestItem", "m_legItem", "m_helmetItem",
            "m_shoulderItem", "m_utilityItem", "m_stamina", "m_maxStamina",
            "m_eitr", "m_maxEitr", "m_adrenaline", "m_modelIndex",
            "m_currentAttack", "m_currentAttackIsSecondary", "m_pvp",
            "m_crouchToggled", "m_teleporting", "m_attached",
            "m_dodgeInvincible", "m_inDodge", "m_moveDir", "m_swimTimer",
            "m_flying", "m_walk", "m_running", "m_nview" };

        internal SwapStateSnapshot(Player current, VisEquipment currentEquipment)
        {
            // Everything is read once in this constructor and never refreshed, so a snapshot
            // describes a single moment.
            player = current; equipment = currentEquipment;
            view = current.GetComponent<ZNetView>(); state = view != null ? view.GetZDO() : null;
            owner = state != null ? state.GetOwner() : 0L; health = current.GetHealth();
            position = current.transform.position; rotation = current.transform.rotation;
            body = current.GetComponent<Rigidbody>();
            // Zero when there is no Rigidbody; Matches then skips the velocity test.
            velocity = body != null ? body.linearVelocity : Vector3.zero;
            animator = AccessTools.Field(typeof(Character), "m_animator").GetValue(current)
                as Animator;
            avatar = animator != null ? animator.avatar : null;
            controller = animator != null ? animator.runtimeAnimatorController : null;
            animation = animator != null ? animator.GetCurrentAnimatorStateInfo(0)
                : default(AnimatorStateInfo);
            bones = currentEquipment.m_bodyModel.bones;
            matrices = new Matrix4x4[bones.Length];
            for (int i = 0; i < bones.Length; i++) matrices[i] = bones[i].localToWorldMatrix;
            inventory = AccessTools.Field(typeof(Humanoid), "m_inventory").GetValue(current);
            items = ReadInventory(inventory);
            foreach (string name in fields)
            {
                 // AccessTools.Field also searches base types, so fields declared on Humanoid or
                 // Character are found as well.
                 FieldInfo field = AccessTools.Field(current.GetType(), name);
                 if (field != null) values[field] = field.GetValue(current);
            }
            // Socket transforms are stored both as equipment values, compared by reference, and
            // with their matrices in sockets.
            foreach (string name in socketFields)
            {
                FieldInfo field = AccessTools.Field(typeof(VisEquipment), name);
                object value = field.GetValue(currentEquipment);
                equipmentValues[field] = value;
                Transform socket = value as Transform;
                if (socket != null) sockets[socket] = socket.localToWorldMatrix;
            }
            foreach (string name in equipmentFields)
            {
                FieldInfo field = AccessTools.Field(typeof(VisEquipment), name);
                object value = field.GetValue(currentEquipment);
                equipmentValues[field] = value;
                // Non-enumerable values, including null, get no list entry and are compared only
                // by reference.
                System.Collections.IEnumerable enumerable = value as System.Collections.IEnumerable;
                if (enumerable != null)
                {
                    System.Collections.Generic.List<object> list = new System.Collections.Generic.List<object>();
                    foreach (object item in enumerable) list.Add(item);
                    equipmentLists[field] = list;
                }
            }
        }
        private static System.Collections.Generic.List<object> ReadInventory(object source)
        {
            // Copies the item references out of the Inventory object's m_inventory list, so later
            // changes to that list do not alter the snapshot. A null inventory gives an empty
            // list.
            System.Collections.Generic.List<object> result = new System.Collections.Generic.List<object>();
            if (source == null) return result;
            FieldInfo field = AccessTools.Field(source.GetType(), "m_inventory");
            System.Collections.IEnumerable items = field.GetValue(source) as System.Collections.IEnumerable;
            foreach (object item in items) result.Add(item);
            return result;
        }
        internal bool Matches(Player current, VisEquipment currentEquipment)
        {
            // Fails at the first difference. All comparisons are exact, so any movement or health
            // change makes the snapshot stale, and so does animation time moving from 0.25 to
            // 0.2501.
            if (current != player || currentEquipment != equipment
                || current.GetComponent<ZNetView>() != view
                || (view != null && view.GetZDO() != state) || (state != null && state.GetOwner() != owner)
                || current.GetHealth() != health || !position.Equals(current.transform.position)
                || !rotation.Equals(current.transform.rotation)
                || (body != null && !velocity.Equals(body.linearVelocity))) return false;
            Animator checkedAnimator = AccessTools.Field(typeof(Character), "m_animator").GetValue(current) as Animator;
            // The animator must be the same object with the same avatar, controller, layer-0 state
            // and normalized time.
            if (checkedAnimator != animator || (checkedAnimator != null
                && (checkedAnimator.avatar != avatar
                    || checkedAnimator.runtimeAnimatorController != controller
                    || checkedAnimator.GetCurrentAnimatorStateInfo(0).fullPathHash != animation.fullPathHash
                    || checkedAnimator.GetCurrentAnimatorStateInfo(0).normalizedTime != animation.normalizedTime)))
                return false;
            // Bones must match in count and order. Each stored matrix is then compared with that
            // bone's current world matrix.
            Transform[] currentBones = currentEquipment.m_bodyModel.bones;
            if (currentBones.Length != bones.Length) return false;
            for (int i = 0; i < bones.Length; i++)
                if (bones[i] != currentBones[i] || !matrices[i].Equals(bones[i].localToWorldMatrix))
                    return false;
            // object.Equals compares boxed values such as floats and vectors by value.
            foreach (KeyValuePair<FieldInfo, object> pair in values)
                if (!object.Equals(pair.Value, pair.Key.GetValue(current))) return false;
            // Here != on object compares references, so a replaced equipment instance fails even
            // if it looks alike.
            foreach (KeyValuePair<FieldInfo, object> pair in equipmentValues)
                if (pair.Value != pair.Key.GetValue(currentEquipment)) return false;
            // A socket destroyed since capture, or moved in world space, fails the match.
            foreach (KeyValuePair<Transform, Matrix4x4> pair in sockets)
                if (pair.Key == null || !pair.Value.Equals(pair.Key.localToWorldMatrix)) return false;
            foreach (KeyValuePair<FieldInfo, System.Collections.Generic.List<object>> pair in equipmentLists)
            {
                // Current contents are re-read and compared in order by reference, so a reordered
                // or swapped item fails.
                System.Collections.IEnumerable enumerable = pair.Key.GetValue(currentEquipment) as System.Collections.IEnumerable;
                System.Collections.Generic.List<object> currentList = new System.Collections.Generic.List<object>();
                foreach (object item in enumerable) currentList.Add(item);
                if (currentList.Count != pair.Value.Count) return false;
                for (int i = 0; i < currentList.Count; i++) if (currentList[i] != pair.Value[i]) return false;
            }
            // The inventory object must be the same, and its items must be the same references in
            // the same order.
            object currentInventory = AccessTools.Field(typeof(Humanoid), "m_inventory").GetValue(current);
            if (inventory != currentInventory) return false;
            System.Collections.Generic.List<object> currentItems = ReadInventory(currentInventory);
            if (currentItems.Count != items.Count) return false;
            for (int i = 0; i < items.Count; i++) if (items[i] != currentItems[i]) return false;
            return true;
        }
    }
}
