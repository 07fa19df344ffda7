/*
 * Hooks an optional external grip adapter with Harmony postfixes on its Tick, Restore and Clear
 * methods, but only after checking the adapter assembly's version, file hash and member shapes.
 * Initialize must succeed first, because TryPatch returns early while no profile is set. On each
 * adapter tick, any earlier lease change is restored first. If the right-hand item matches and
 * both bone dictionaries check out, finger-tip centres from the native and fitted skeletons feed a
 * partial rotation that is applied through that instance's lease. Failures restore the lease and
 * are logged once per distinct message, and Shutdown clears every lease and removes the patches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace ObtaTec {
 public static class ZalriroBridge {
  /// <summary>
  /// Reflection handles for reading the equipped right-hand object and item; TryPatch checks their
  /// types before any patch is installed.
  /// </summary>
  static readonly FieldInfo Right=typeof(VisEquipment).GetField("m_rightItemInstance",BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic);
  static readonly MethodInfo RightItem=typeof(Humanoid).GetMethod("GetRightItem",BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic,null,Type.EmptyTypes,null);
  /// <summary>
  /// One State per adapter instance seen by AfterTick; entries leave only through AfterClear or
  /// Shutdown.
  /// </summary>
  static readonly Dictionary<object,State> states=new Dictionary<object,State>();
  /// <summary>
  /// Messages already logged, plus the "active" marker, so repeated per-tick failures print only
  /// once.
  /// </summary>
  static readonly HashSet<string> logged=new HashSet<string>();
  static FieldInfo player,equipment,native,fitted; static AssetContract contract; static GripProfile profile;
  /// <summary>
  /// Once unavailable is set, TryPatch never tries again, and Shutdown does not reset it.
  /// </summary>
  static Harmony harmony; static bool patched,unavailable;
  public const string BaselineSha256="72F8F7515E64EEB7CD945279413775A89DE68C7595720420583845C7430123B7";
  const BindingFlags Flags=BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic;
  sealed class State { public GameObject Root; public JesterVisualLease Lease; }
  /// <summary>
  /// Validate runs first, then every identity field must match exactly; a mismatch throws before
  /// contract and profile are stored.
  /// </summary>
  public static void Initialize(AssetContract identity,GripProfile measured){
   measured.Validate();
   if(measured.sourceSha256!=identity.sourceSha256 || measured.meshVertexSha256!=identity.meshVertexSha256 || measured.meshTriangleSha256!=identity.meshTriangleSha256 || measured.vertexCount!=identity.vertices || measured.triangleCount!=identity.triangles)throw new InvalidOperationException("Grip/source/custom geometry identity differs");
   contract=identity; profile=measured;
  }
  /// <summary>
  /// Can be called repeatedly: a missing assembly returns without setting unavailable, so a later
  /// call can still patch.
  /// </summary>
  public static void TryPatch(){
   if(patched || unavailable || profile==null)return;
   Assembly assembly=AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a=>a.GetName().Name=="NH_VLCEAuthor");
   if(assembly==null)return;
   try{
    string version=assembly.GetName().Version.ToString(), hash=AssetContract.FileHash(assembly.Location);
    // Only two exact version and hash pairs are accepted; anything else goes to the catch below.
    bool baseline=version=="0.5.9.0" && hash==BaselineSha256, lapsed=version=="0.5.10.0" && hash=="3CB3DFA314230D79D75271626CD9D2220B8280F0F3797483D1F0B7B2D826BB60";
    if(!baseline && !lapsed)throw new InvalidOperationException("Optional Zalriro verified companion hash/version contract differs");
    Type adapter=assembly.GetType("LanmeVio.ZalriroV5GripAdapter",true);
    player=RequireField(adapter,"player",typeof(Player)); equipment=RequireField(adapter,"equipment",typeof(VisEquipment));
    native=RequireField(adapter,"native",typeof(Dictionary<string,Transform>)); fitted=RequireField(adapter,"fitted",typeof(Dictionary<string,Transform>));
    if(Right==null || Right.FieldType!=typeof(GameObject) || RightItem==null || RightItem.ReturnType!=typeof(ItemDrop.ItemData))throw new InvalidOperationException("Installed equipment read-only accessor differs");
    MethodInfo tick=RequireMethod(adapter,"Tick"), restore=RequireMethod(adapter,"Restore"), clear=RequireMethod(adapter,"Clear");
    // If any patch throws, the catch removes every patch already added under this Harmony id.
    harmony=new Harmony("com.torvedorheroes.chaosbattleaxe.optional-zalriro");
    harmony.Patch(restore,postfix:new HarmonyMethod(typeof(ZalriroBridge).GetMethod("AfterRestore")));
    harmony.Patch(clear,postfix:new HarmonyMethod(typeof(ZalriroBridge).GetMethod("AfterClear")));
    harmony.Patch(tick,postfix:new HarmonyMethod(typeof(ZalriroBridge).GetMethod("AfterTick")));
    patched=true; Plugin.Info("CHAOS_ZALRIRO_BRIDGE verifiedAssemblySHA256="+hash+" adapter=ZalriroV5GripAdapter itemOnly=ObtaTec legacyMathUnchanged=True nativePlayersIndependent=True jointContactGate=PENDING");
   }catch(Exception error){unavailable=true;if(harmony!=null)harmony.UnpatchSelf();Plugin.Failure("CHAOS_ZALRIRO_FIT_UNAVAILABLE nativeCustomVisualPreserved=True",error);}
  }
  /// <summary>
  /// The field type must equal the expected type exactly; a derived or different type is rejected.
  /// </summary>
  static FieldInfo RequireField(Type type,string name,Type expected){FieldInfo field=type.GetField(name,Flags);if(field==null || field.FieldType!=expected)throw new InvalidOperationException("Optional Zalriro field contract differs "+name);return field;}
  /// <summary>
  /// Accepts only a parameterless, void, instance method.
  /// </summary>
  static MethodInfo RequireMethod(Type type,string name){MethodInfo method=type.GetMethod(name,Flags,null,Type.EmptyTypes,null);if(method==null || method.ReturnType!=typeof(void) || method.IsStatic)throw new InvalidOperationException("Optional Zalriro method contract differs "+name);return method;}
  /// <summary>
  /// Averages the five second finger joints of one hand, relative to origin; offsets summing to
  /// (5,0,0) give (1,0,0). A missing or destroyed bone throws instead of averaging fewer.
  /// </summary>
  static Vector3 Center(Dictionary<string,Transform> bones,string side,Vector3 origin){
   Vector3 sum=Vector3.zero;string[] tips={"Thumb2","Index2","Middle2","Ring2","Pinky2"};
   foreach(string tip in tips){Transform bone;if(!bones.TryGetValue(side+"Hand"+tip,out bone) || !bone)throw new InvalidOperationException("Optional fitted finger reference absent");sum+=bone.position-origin;}
   return sum/5f;
  }
  public static bool MatchesItem(string itemId){return JesterProgression.Matches(itemId);}
  /// <summary>
  /// Also runs at the start of each tick, so a change applied in the previous tick is undone before
  /// it is reapplied.
  /// </summary>
  public static void AfterRestore(object __instance){
   try{State state;if(states.TryGetValue(__instance,out state) && state.Lease!=null)state.Lease.Restore();}
   catch(Exception error){Report(error);}
  }
  /// <summary>
  /// The entry is removed before Clear, so it is dropped even if Clear throws.
  /// </summary>
  public static void AfterClear(object __instance){
   try{State state;if(states.TryGetValue(__instance,out state)){states.Remove(__instance);if(state.Lease!=null)state.Lease.Clear();}}
   catch(Exception error){Report(error);}
  }
  static void Report(Exception error){if(logged.Add(error.Message))Plugin.Failure("CHAOS_ZALRIRO_FIT_UNAVAILABLE nativeCustomVisualPreserved=True acceptedZalriroPreserved=True",error);}
  /// <summary>
  /// Any exception below restores the lease and reports, leaving the ordinary visual in place.
  /// </summary>
  public static void AfterTick(object __instance){
   try{
    AfterRestore(__instance);
    Player p=player.GetValue(__instance) as Player; VisEquipment visEquipment=equipment.GetValue(__instance) as VisEquipment;
    // Unity's bool conversion also treats destroyed objects as absent.
    if(!p || !visEquipment)return;
    ItemDrop.ItemData item=RightItem.Invoke(p,null) as ItemDrop.ItemData;
    // Any other item clears the lease, so the fitted rotation never stays on a non-matching
    // weapon.
    if(item==null || !item.m_dropPrefab || !MatchesItem(item.m_dropPrefab.name)){AfterClear(__instance);return;}
    GameObject root=Right.GetValue(visEquipment) as GameObject;
    if(!root || !root.activeInHierarchy){AfterClear(__instance);return;}
    // The squared tolerance is 1e-6: a scale of (1.001,1,1) gives exactly 1e-6 and passes, while
    // (1.002,1,1) gives 4e-6 and throws.
    if((root.transform.lossyScale-Vector3.one).sqrMagnitude>1e-6f)throw new InvalidOperationException("Jester attachment unit scale differs");
    State state;if(!states.TryGetValue(__instance,out state)){state=new State();states.Add(__instance,state);}
    // A new root object gets a fresh lease, and the old one is cleared first so it does not
    // outlive its object.
    if(state.Root!=root || state.Lease==null){if(state.Lease!=null)state.Lease.Clear();state.Lease=null;state.Root=root;state.Lease=new JesterVisualLease(root,contract);}
    Dictionary<string,Transform> nativeBones=native.GetValue(__instance) as Dictionary<string,Transform>;
    Dictionary<string,Transform> fittedBones=fitted.GetValue(__instance) as Dictionary<string,Transform>;
    // Both dictionaries must hold exactly 53 bones.
    if(nativeBones==null || fittedBones==null || nativeBones.Count!=53 || fittedBones.Count!=53)throw new InvalidOperationException("Optional Zalriro Native53 dictionaries differ");
    Transform fittedHips;
    if(!fittedBones.TryGetValue("Hips",out fittedHips) || !fittedHips || !fittedHips.gameObject.activeInHierarchy)throw new InvalidOperationException("Fitted Zalriro hierarchy inactive; ordinary Jester visual retained");
    // All centres are measured from the item root, so the lease receives offsets around that same
    // origin.
    Vector3 origin=root.transform.position;
    Vector3 nativeRight=Center(nativeBones,"Right",origin),fittedRight=Center(fittedBones,"Right",origin);
    Vector3 nativeLeft=Center(nativeBones,"Left",origin),fittedLeft=Center(fittedBones,"Left",origin);
    float weight,tilt;
    Quaternion partialRotation=JesterGripMath.Calculate(profile,root.transform.localToWorldMatrix,nativeRight,fittedRight,nativeLeft,fittedLeft,out weight,out tilt);
    state.Lease.Apply(origin,nativeRight,fittedRight,partialRotation);
    if(logged.Add("active"))Plugin.Info("CHAOS_ZALRIRO_FIT active=True itemOnly=ObtaTec socketsCollidersUnchanged=True clonedEffectsFollow=True surfaceContactAndEffectShapeGate=PENDING");
   }
   catch(Exception error){AfterRestore(__instance);Report(error);}
  }
  /// <summary>
  /// Each lease is cleared inside its own try, so one failure does not skip the others.
  /// </summary>
  public static void Shutdown(){
   foreach(State state in states.Values){try{if(state.Lease!=null)state.Lease.Clear();}catch(Exception error){Report(error);}}
   states.Clear();if(harmony!=null)harmony.UnpatchSelf();harmony=null;patched=false;
  }
 }
}
