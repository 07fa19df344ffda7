/*
 * Loads and checks this plugin's author assets once in Awake, then gates and toggles an author
 * appearance flag on the local player's ZDO in Update. Awake needs the armor host plugin and its
 * Author/AuthorMode entry, verifies the bundle's hash, checks the 53-bone model contract and
 * patches ZalriroBody. Ready is set only at the end of Awake, and any exception leaves it false,
 * so Update does nothing. Update follows the locally owned ZDO and rechecks author identity at
 * most every half second while AuthorMode is on. F8 flips the flag when activation is allowed.
 * ClearLocalState and OnDestroy turn off any flag left on the last tracked ZDO.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Utils;
using HarmonyLib;
using UnityEngine.Rendering;
using UnityEngine;
namespace NH_Zalriro {[BepInPlugin(PluginGUID,PluginName,PluginVersion),BepInDependency("com.jotunn.jotunn","2.30.2"),BepInDependency(ArmorGUID,BepInDependency.DependencyFlags.SoftDependency)] public sealed class Plugin:BaseUnityPlugin{public const string PluginGUID="com.solnedex.nh_zalriro",PluginName="NH VLCE Author Support",PluginVersion="0.4.0";internal const string ArmorGUID="com.nostalgiaheroes.vlcejesterarmor";internal static BepInEx.Logging.ManualLogSource Log;internal static Mesh SourceMesh;internal static Material BodyMaterial,IsolationBase;internal static GameObject PlayerModelPrefab;internal static SkinnedMeshRenderer TemplateSkin;internal static bool Ready;internal static ConfigEntry<bool> AuthorMode;internal static bool LocalActivationAllowed;Harmony harmony;AssetBundle bundle;ZDO localState;Player localPlayer;bool verifiedAuthor;float nextIdentityCheck;
void Awake(){Log=Logger;try{
 if(!Chainloader.PluginInfos.TryGetValue(ArmorGUID,out var host)||host.Instance==null)throw new InvalidOperationException("Armor host not available.");
 var cfg=host.Instance.Config;if(!cfg.TryGetEntry(new ConfigDefinition("Author","AuthorMode"),out AuthorMode))throw new InvalidOperationException("Armor host author configuration is unavailable.");
 // AuthorMode is already bound when this returns, but Ready stays false, so Update exits on every
 // frame.
 if(SystemInfo.graphicsDeviceType==GraphicsDeviceType.Null){Logger.LogInfo("NHVJ Author: headless host, optional rendering inactive.");return;}
 string path=Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location),"nh_vlceauthor");if(!File.Exists(path))throw new FileNotFoundException("Author asset bundle missing.");
 // The whole file is hashed with SHA-256 and the uppercase hex digest, without dashes, is compared
 // before the bundle is loaded.
 using(var s=File.OpenRead(path))using(var h=SHA256.Create())if(BitConverter.ToString(h.ComputeHash(s)).Replace("-","")!="17BB6F91CDB9110101A5D144840CEAD281FCB304C96151D07FCE7834E5D8FF75")throw new InvalidOperationException("Author asset bundle fingerprint mismatch.");
 bundle=AssetUtils.LoadAssetBundle(path);if(bundle==null)throw new InvalidOperationException("Author asset bundle load failed.");
 PlayerModelPrefab=bundle.LoadAsset<GameObject>("NH_Zalriro_PlayerModel");var sk=PlayerModelPrefab!=null?PlayerModelPrefab.GetComponentInChildren<SkinnedMeshRenderer>(true):null;
 // The model must have a mesh named Zalriro_v2_native, exactly 53 bones and 53 bindposes, and a
 // root bone named Hips.
 if(sk==null||sk.sharedMesh==null||sk.sharedMaterial==null||sk.sharedMesh.name!="Zalriro_v2_native"||sk.bones.Length!=53||sk.sharedMesh.bindposes.Length!=53||sk.rootBone==null||sk.rootBone.name!="Hips")throw new InvalidOperationException("Author Native53 asset contract failed.");
 TemplateSkin=sk;SourceMesh=sk.sharedMesh;BodyMaterial=sk.sharedMaterial;IsolationBase=bundle.LoadAsset<Material>("NH_Zalriro_IsolationBase");if(IsolationBase==null||!IsolationBase.HasProperty("_MainTex")||IsolationBase.GetTexture("_MainTex")==null)throw new InvalidOperationException("Author paired base atlas missing.");
 harmony=new Harmony(PluginGUID);harmony.PatchAll(typeof(ZalriroBody));Ready=true;Logger.LogInfo("NHVJ Author: companion 0.4.0 initialized; assets ready, author activation opt-in, native animation retained.");
}catch(Exception e){Ready=false;if(harmony!=null)harmony.UnpatchSelf();Logger.LogWarning("NHVJ Author: optional support disabled; armor continues normally: "+e.GetType().Name+": "+e.Message);}}
/// <summary>
/// d is null unless the player has a valid net view that this client owns.
/// </summary>
void Update(){if(!Ready)return;try{var p=Player.m_localPlayer;var net=p!=null?p.GetComponent<ZNetView>():null;var d=net!=null&&net.IsValid()&&net.IsOwner()?net.GetZDO():null;
 if(d==null){ClearLocalState();return;}
 // On a new player or ZDO, the flag is forced off and the legacy model is restored before anything
 // can activate. Setting nextIdentityCheck to 0 makes the next identity check run at once.
 if(localPlayer!=p||localState!=d){ClearLocalState();localPlayer=p;localState=d;d.Set("nh_vlcejester_author_avatar_v1",false);verifiedAuthor=false;nextIdentityCheck=0f;ZalriroBody.RestoreLegacyLocalModel(p);}
 bool requested=AuthorMode!=null&&AuthorMode.Value;if(!requested)verifiedAuthor=false;
 else if(Time.realtimeSinceStartup>=nextIdentityCheck){nextIdentityCheck=Time.realtimeSinceStartup+.5f;verifiedAuthor=AuthorIdentity.ValidateLocal();}
 bool allowed=AuthorState.CanActivate(requested,verifiedAuthor,true,true,Ready);LocalActivationAllowed=allowed;
 // The flag is written only when it is set, so no write happens on every frame.
 if(!allowed){if(d.GetBool("nh_vlcejester_author_avatar_v1",false))d.Set("nh_vlcejester_author_avatar_v1",false);return;}
 if(!Input.GetKeyDown(KeyCode.F8))return;var eq=p.GetComponent<VisEquipment>();var app=eq!=null?eq.GetComponent<ZalriroAppearance>():null;if(app==null)return;
 // Only turning the appearance on needs PrepareAuthorVisual to succeed; turning it off does not.
 bool want=!d.GetBool("nh_vlcejester_author_avatar_v1",false);if(want&&!app.PrepareAuthorVisual())return;
 // The snapshot is taken before the flag is written, so Matches compares player state across the
 // refresh; its result is only logged.
 var before=new SwapStateSnapshot(p,eq);d.Set("nh_vlcejester_author_avatar_v1",want);app.RefreshAppearance();
 Logger.LogInfo("NHVJ Author: in-place appearance="+(want?"ON":"OFF")+" playerState="+(before.Matches(p,eq)?"PASS":"FAIL"));
}catch(Exception e){ClearLocalState();Logger.LogWarning("NHVJ Author: activation failed safely: "+e.GetType().Name);}}
/// <summary>
/// The fields are cleared before the ZDO is touched, so an exception in the guarded write still
/// leaves the local state reset.
/// </summary>
void ClearLocalState(){var old=localState;localState=null;localPlayer=null;verifiedAuthor=false;LocalActivationAllowed=false;try{if(old!=null&&ZDOMan.instance!=null&&old.IsOwner()&&old.GetBool("nh_vlcejester_author_avatar_v1",false))old.Set("nh_vlcejester_author_avatar_v1",false);}catch{}}
void OnDestroy(){ClearLocalState();Ready=false;if(harmony!=null)harmony.UnpatchSelf();}}}
