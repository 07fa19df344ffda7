/*
 * Replaces a player's native body with imported skinned meshes that follow the player's own
 * animated skeleton, and turns this on or off through a flag in the player's networked state.
 * Update decides each frame whether the appearance is selected: for the local player F8 toggles
 * the flag, gated by AuthorState.CanActivate, while for other players AuthorState.CanRender weighs
 * the flag and a remote identity check. LateUpdate builds the visual lazily, ticks the pose
 * driver, cloth clearance, grip adapter, silver visibility and optional cloak, then hides native
 * renderers. Each disabled renderer's prior state is recorded so Restore can put it back, and any
 * exception faults the component, clears the flag and tears the visual down.
 */
using SELVOLIN.JesterCryV5;
using NH_Zalriro;
using Splatform;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace LanmeVio
{
    /// <summary>
    /// The high execution order runs Update and LateUpdate after scripts with lower order values in
    /// the same frame.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public sealed class ZalriroV5Appearance:MonoBehaviour
    {
 private static readonly BindingFlags flags=BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance;
        /// <summary>
        /// Five slots filled from Plugin.Prefabs: index 0 is the body whose bones the other four
        /// are rebound to, index 1 feeds cloth clearance, and indices 2 to 4 go to silver
        /// visibility.
        /// </summary>
        private readonly GameObject[] parts=new GameObject[5];
        private readonly SkinnedMeshRenderer[] skins=new SkinnedMeshRenderer[5];
        /// <summary>
        /// Runtime objects made while building the visual, such as converted meshes and materials,
        /// which DestroyVisual destroys.
        /// </summary>
        private readonly List<UnityEngine.Object> owned=new List<UnityEngine.Object>();
        /// <summary>
        /// Maps each renderer to its enabled state before it was first hidden; later hides keep
        /// that first value, so hiding every frame never records false as the original.
        /// </summary>
        private readonly Dictionary<Renderer,bool> hidden=new Dictionary<Renderer,bool>();
        private Player player;private VisEquipment equipment;private SkinnedMeshRenderer nativeBody;
        /// <summary>
        /// originalCullingMode is meaningful only while cullingOwned is true.
        /// </summary>
        private Animator animator;private AnimatorCullingMode originalCullingMode;private bool cullingOwned;
        private bool selected,faulted,initialized;private GameObject visual;private ZalriroV5FittedPoseDriver driver;
        private ZalriroV5GripAdapter grip;private ZalriroV5ClothClearance clearance;private ZalriroSilverVisibility silver;
        private ZalriroWolfCloak cloak;private GameObject cloakRoot;private static readonly FieldInfo animatorField=typeof(Character).GetField("m_animator",flags);
        /// <summary>
        /// Built once: fields whose lowercase name contains hair or beard and whose name ends,
        /// case-sensitively, in Instance or Instances.
        /// </summary>
        private static readonly FieldInfo[] hairFields=typeof(VisEquipment).GetFields(flags).Where(f=>(f.Name.ToLowerInvariant().Contains("hair")||f.Name.ToLowerInvariant().Contains("beard"))&&(f.Name.EndsWith("Instance")||f.Name.EndsWith("Instances"))).ToArray();
        /// <summary>
        /// localState is set only for the owned local player, and RevokeLocal writes through it.
        /// </summary>
        private ZNetView view;private ZDO localState;
        /// <summary>
        /// For the owned local player the shared flag is cleared, so every session starts with the
        /// native look.
        /// </summary>
        internal void Initialize(Player p,VisEquipment v){player=p;equipment=v;view=p.GetComponent<ZNetView>();selected=false;if(ReferenceEquals(p,Player.m_localPlayer)&&view&&view.IsValid()&&view.IsOwner()){localState=view.GetZDO();localState.Set("nh_vlcejester_author_avatar_v1",false);}initialized=true;}
        /// <summary>
        /// Nothing runs until Initialize has been called and the network view is valid.
        /// </summary>
        private void Update(){if(!initialized||!view||!view.IsValid())return;try{var zdo=view.GetZDO();
                if(ReferenceEquals(player,Player.m_localPlayer)){
                    // When activation is not allowed the shared flag is cleared on every frame and
                    // selection is dropped.
                    if(!AuthorState.CanActivate(Plugin.Enabled!=null&&Plugin.Enabled.Value,AuthorIdentity.ValidateLocal(),true,view.IsOwner(),true)){RevokeLocal();selected=false;return;}
                    // The toggle is read from the shared state rather than the local field, so it
                    // flips what others see. Selecting again clears an earlier fault and builds
                    // the visual ahead of LateUpdate once the body model is there.
                    if(Input.GetKeyDown(KeyCode.F8)){bool next=!zdo.GetBool("nh_vlcejester_author_avatar_v1",false);if(next){faulted=false;if(!visual&&equipment.m_bodyModel)CreateVisual();}selected=next;zdo.Set("nh_vlcejester_author_avatar_v1",selected);Plugin.Info("ZALRIRO_AUTHOR_F8 appearance="+selected+" samePlayer="+player.GetInstanceID());}
                    else selected=zdo.GetBool("nh_vlcejester_author_avatar_v1",false);
                }else selected=AuthorState.CanRender(true,true,true,zdo.GetBool("nh_vlcejester_author_avatar_v1",false),AuthorIdentity.ValidateRemote(zdo));
            }catch(Exception e){faulted=true;selected=false;RevokeLocal();DestroyVisual();Plugin.Error(e);}}
        private void LateUpdate()
        {
            if (!initialized) return;
            // With no selection, or after a fault, native renderers come back. parts[0] needs its
            // own deactivation because CreateVisual moved it out from under visual.
            if (!player || !equipment || !selected || faulted)
            {
                Restore();
                if (visual) visual.SetActive(false);
                if (parts[0]) parts[0].SetActive(false);
                return;
            }
            try
            {
                // When the equipment's body model is no longer the one the visual was built on,
                // the visual is rebuilt so it binds to the current bones.
                if (visual && !ReferenceEquals(nativeBody, equipment.m_bodyModel)) DestroyVisual();
                if (!visual)
                {
                    // Without a body model the frame is skipped and nothing is marked faulted.
                    if (!equipment.m_bodyModel) return;
                    CreateVisual();
                }
                if (!animator || !animator.isActiveAndEnabled) throw new InvalidOperationException("Native Animator unavailable");
                // The original culling mode is captured only once, so the forced AlwaysAnimate
                // value is never stored as the original.
                if (!cullingOwned)
                {
                    originalCullingMode = animator.cullingMode;
                    cullingOwned = true;
                }
                // The native body renderer is disabled below, and a renderer-based culling mode
                // could stop the animator from posing the bones the visual follows.
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                // The driver must tick first: clearance reads driver.LastAuthorLocal from this
                // same tick.
                driver.Tick();
                clearance.Tick(driver.LastAuthorLocal);
                grip.Tick();
                silver.Tick();
                visual.SetActive(true);
                if (cloak != null) cloak.Tick();
                parts[0].SetActive(true);
                // Hiding repeats every frame so renderers that equipment changes re-enable are
                // caught again.
                Hide(nativeBody);
                HideHair();
                HideOtherArmor();
                // Logs once, on the first successful driver tick.
                if (driver.SuccessfulTicks == 1)
                    Plugin.Info("ZALRIRO_V5_AUTHOR_DRIVER 0.5.10 initialized wrapper=" + driver.NativeWrapperScale + " acceptedFace=True Phase1NeckClosure=True starterCloth=True gripVisualAdapter=True F8=True validatedAuthorReplication=True liveVisualGate=PENDING");
            }
            catch (Exception exception)
            {
                faulted = true;
                selected = false;
                RevokeLocal();
                DestroyVisual();
                Plugin.Error(exception);
            }
        }
        /// <summary>
        /// Needs equipment.m_bodyModel to be set. It throws when the native animator, its avatar or
        /// its controller is missing, and LateUpdate turns that into a fault.
        /// </summary>
        private void CreateVisual()
        {
            nativeBody = equipment.m_bodyModel;
            animator = animatorField.GetValue(player) as Animator;
            if (!animator || !animator.avatar || !animator.runtimeAnimatorController) throw new InvalidOperationException("Native animation source unavailable");
            var palette = nativeBody.bones.ToDictionary(b => b.name, StringComparer.Ordinal);
            // Native bones are looked up by exact, case-sensitive name in the fixed order of
            // ZalriroV5MotionData.Names; a duplicate bone name in the native palette makes
            // ToDictionary throw.
            var targets = ZalriroV5MotionData.Names.Select(x => palette.ContainsKey(x) ? palette[x] : null).ToArray();
            // A single missing name aborts the build.
            if (targets.Any(x => !x)) throw new InvalidOperationException("Native53 palette incomplete");
            // The root stays inactive until LateUpdate has ticked the driver and activates it.
            visual = new GameObject("NH_ZalriroV5_PrivateVisual");
            visual.SetActive(false);
            visual.transform.SetParent(player.transform, false);
            ZalriroV5CanonicalCoordinates.RegisterUnderPlayer(visual.transform, player.transform);
            for (int i = 0; i < 5; i++)
            {
                // ConvertClone adds what it creates to owned, so DestroyVisual also destroys those
                // objects.
                parts[i] = UnityEngine.Object.Instantiate(Plugin.Prefabs[i], visual.transform, false);
                skins[i] = parts[i].GetComponentInChildren<SkinnedMeshRenderer>(true);
                // Only the body mesh is checked against Plugin.RegionBits.
                if (i == 0) V5ImportedVisibilityGuard.Validate(skins[i].sharedMesh, Plugin.RegionBits);
                ZalriroV5CanonicalCoordinates.ConvertClone(parts[i], owned);
                if (parts[i].GetComponentsInChildren<Animator>(true).Length != 0) throw new InvalidOperationException("Unexpected imported Animator");
                foreach (var t in parts[i].GetComponentsInChildren<Transform>(true))
                    t.gameObject.layer = nativeBody.gameObject.layer;
                skins[i].quality = SkinQuality.Bone4;
                skins[i].updateWhenOffscreen = true;
                skins[i].shadowCastingMode = ShadowCastingMode.On;
                skins[i].receiveShadows = true;
                // Parts 0 and 1 get player materials derived from the native body, and parts 2 to
                // 4 get armor materials.
                skins[i].sharedMaterials = i < 2 ? V5NativeMaterials.CreatePlayerMaterials(nativeBody, skins[i].sharedMaterials, owned, Plugin.Info, false) : skins[i].sharedMaterials.Select(m => ZalriroSilverItems.ArmorMaterial(m, owned)).ToArray();
                skins[i].SetPropertyBlock(null);
            }
            // The body part moves directly under the player and stays inactive until LateUpdate
            // turns it on, which is why DestroyVisual destroys it on its own.
            parts[0].SetActive(false);
            parts[0].transform.SetParent(player.transform, false);
            ZalriroV5CanonicalCoordinates.RegisterUnderPlayer(parts[0].transform, player.transform);
            // A duplicate body bone name makes ToDictionary throw, and a part bone missing from
            // this map throws in the lookup below.
            var fitted = skins[0].bones.ToDictionary(t => t.name);
            for (int i = 1; i < 5; i++)
            {
                // The part's own skeleton is captured before rebinding and destroyed when it holds
                // no renderer, leaving only the body skeleton.
                var skeleton = skins[i].rootBone.parent;
                skins[i].bones = skins[i].bones.Select(t => fitted[t.name]).ToArray();
                skins[i].rootBone = skins[0].rootBone;
                if (skeleton && !skeleton.GetComponentInChildren<Renderer>(true)) UnityEngine.Object.Destroy(skeleton.gameObject);
            }
            driver = new ZalriroV5FittedPoseDriver(player.transform, targets[0].parent, targets, parts[0].transform, skins[0], skins[1], null, null);
            clearance = new ZalriroV5ClothClearance(skins[1]);
            grip = new ZalriroV5GripAdapter(player, equipment, targets, skins[0].bones, Plugin.Info);
            silver = new ZalriroSilverVisibility(equipment, skins[0], skins[1], parts.Skip(2).ToArray(), owned);
            // The cloak is optional, and its failure never undoes the body that was already built.
            TryCreateCloak(fitted);
        }
        /// <summary>
        /// Any error here is caught: the cloak objects are disposed or destroyed, the failure is
        /// logged, and cloak stays null so LateUpdate skips it.
        /// </summary>
        private void TryCreateCloak(Dictionary<string, Transform> fitted)
        {
            if (!Plugin.CloakPrefab) return;
            try
            {
                cloakRoot = UnityEngine.Object.Instantiate(Plugin.CloakPrefab, visual.transform, false);
                cloakRoot.name = "NH_ZalriroWolfCloak_Owned";
                cloakRoot.SetActive(false);
                // Children are found by exact name directly under the root. Single throws if a
                // child holds zero renderers or more than one.
                var identities = new[] { "Mantle", "Drape" };
                var renderers = new SkinnedMeshRenderer[2];
                for (int i = 0; i < 2; i++)
                {
                    var child = cloakRoot.transform.Find(identities[i]);
                    if (!child) throw new InvalidOperationException("Cloak child identity " + identities[i]);
                    ZalriroV5CanonicalCoordinates.ConvertClone(child.gameObject, owned);
                    var r = child.GetComponentsInChildren<SkinnedMeshRenderer>(true).Single();
                    foreach (var t in child.GetComponentsInChildren<Transform>(true))
                        t.gameObject.layer = nativeBody.gameObject.layer;
                    var skeleton = r.rootBone.parent;
                    r.bones = r.bones.Select(b => fitted[b.name]).ToArray();
                    r.rootBone = skins[0].rootBone;
                    r.quality = SkinQuality.Bone4;
                    r.updateWhenOffscreen = true;
                    r.shadowCastingMode = ShadowCastingMode.On;
                    r.receiveShadows = true;
                    // Only the mantle gets replacement materials, and the drape keeps its prefab
                    // materials.
                    if (i == 0) r.sharedMaterials = r.sharedMaterials.Select(m => ZalriroWolfCloakMaterials.Mantle(m, owned)).ToArray();
                    r.SetPropertyBlock(null);
                    if (skeleton && !skeleton.GetComponentInChildren<Renderer>(true)) UnityEngine.Object.Destroy(skeleton.gameObject);
                    renderers[i] = r;
                }
                cloak = new ZalriroWolfCloak(cloakRoot, renderers[0], renderers[1], skins[0], nativeBody, equipment, player, owned, Plugin.Info);
            }
            catch (Exception exception)
            {
                if (cloak != null) cloak.Dispose();
                cloak = null;
                if (cloakRoot)
                {
                    cloakRoot.SetActive(false);
                    UnityEngine.Object.Destroy(cloakRoot);
                }
                cloakRoot = null;
                Plugin.Info("ZALRIRO_WOLF_CLOAK_CREATE_FAILED acceptedZalriroPreserved=True error=" + exception.Message);
            }
        }
        /// <summary>
        /// Fields are reflected on every call. A field counts when its lowercase name contains
        /// helmet, chest, leg or shoulder and ends in instance or instances, and it may hold one
        /// GameObject or a collection of them.
        /// </summary>
        private void HideOtherArmor()
        {
            foreach (var f in typeof(VisEquipment).GetFields(flags))
            {
                var n = f.Name.ToLowerInvariant();
                if (!n.Contains("helmet") && !n.Contains("chest") && !n.Contains("leg") && !n.Contains("shoulder")) continue;
                if (!(n.EndsWith("instance") || n.EndsWith("instances"))) continue;
                var value = f.GetValue(equipment);
                var g = value as GameObject;
                if (g) { foreach (var r in g.GetComponentsInChildren<Renderer>(true)) Hide(r); continue; }
                if (value is System.Collections.IEnumerable e)
                    foreach (var o in e)
                        if (o is GameObject go) foreach (var r in go.GetComponentsInChildren<Renderer>(true)) Hide(r);
            }
        }
        private void Hide(Renderer r){if(!r)return;if(!hidden.ContainsKey(r))hidden.Add(r,r.enabled);r.enabled=false;}
        private void HideHair(){foreach(var f in hairFields){var value=f.GetValue(equipment);var g=value as GameObject;if(g){foreach(var r in g.GetComponentsInChildren<Renderer>(true))Hide(r);continue;}if(value is System.Collections.IEnumerable e)foreach(var o in e){var go=o as GameObject;if(go)foreach(var r in go.GetComponentsInChildren<Renderer>(true))Hide(r);}}}
        /// <summary>
        /// The helpers restore first, then every recorded renderer that still exists gets its first
        /// state back. Culling is reset only while it is still AlwaysAnimate, so a mode that other
        /// code changed is left alone.
        /// </summary>
        private void Restore(){if(cloak!=null)cloak.Restore();if(silver!=null)silver.Restore();if(grip!=null)grip.Restore();foreach(var p in hidden)if(p.Key)p.Key.enabled=p.Value;hidden.Clear();if(cullingOwned&&animator&&animator.cullingMode==AnimatorCullingMode.AlwaysAnimate)animator.cullingMode=originalCullingMode;cullingOwned=false;}
        /// <summary>
        /// Restore runs first so native renderers are back before anything is destroyed. Parts 1 to
        /// 4 go down with visual as its children, and parts[0] is destroyed separately.
        /// </summary>
        private void DestroyVisual(){Restore();if(cloak!=null)cloak.Dispose();cloak=null;cloakRoot=null;if(grip!=null)grip.Clear();if(visual){visual.SetActive(false);UnityEngine.Object.Destroy(visual);}if(parts[0]){parts[0].SetActive(false);UnityEngine.Object.Destroy(parts[0]);}for(int i=0;i<5;i++){parts[i]=null;skins[i]=null;}foreach(var o in owned)if(o)UnityEngine.Object.Destroy(o);owned.Clear();visual=null;driver=null;grip=null;clearance=null;silver=null;}
        /// <summary>
        /// Writes only while the state is still owned and ZDOMan exists, and any error is swallowed
        /// so teardown can go on.
        /// </summary>
        private void RevokeLocal(){try{if(localState!=null&&ZDOMan.instance!=null&&localState.IsOwner())localState.Set("nh_vlcejester_author_avatar_v1",false);}catch{}}
        /// <summary>
        /// Clears the shared flag before tearing down, so other players stop drawing the
        /// appearance.
        /// </summary>
        private void OnDestroy(){RevokeLocal();DestroyVisual();}
    }
}
