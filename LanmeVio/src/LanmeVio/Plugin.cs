/*
 * Loads and checks the armour and cloak asset bundles at startup, then attaches a
 * ZalriroV5Appearance component to each qualifying player object. Awake binds Enabled to the host
 * plugin's AuthorMode entry and checks each payload file's SHA-256 before reading it. It fills the
 * shared static fields Prefabs, RegionBits, FaceBits and CloakPrefab, and sets ready only after
 * every Body, Pants and armour check passes. Any failure there is logged and leaves ready false,
 * so Update never attaches appearances. The cloak loads last in its own try block, and OnDestroy
 * removes the attached components, shuts down both item registrations and unloads the bundles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using SELVOLIN.JesterCryV5;

namespace LanmeVio
{
    /// <summary>
    /// The hard dependency is the host whose Author/AuthorMode entry Awake requires; Jotunn is
    /// required at the stated version or newer.
    /// </summary>
    [BepInPlugin(Guid, "SELVOLIN VLCE Author Support — Zalriro V5", Version)]
    [BepInDependency("com.evdabex.vlcejesterarmor",
        BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.jotunn.jotunn", "2.30.2")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid="com.solnedex.nh_zalriro";
        public const string Version="0.5.10";
        /// <summary>
        /// Set first in Awake; Info and Error write nothing while it is null or destroyed.
        /// </summary>
        internal static Plugin Instance;
        internal static GameObject[] Prefabs;
        internal static GameObject CloakPrefab;
        /// <summary>
        /// RegionBits holds one byte per Body vertex and is loaded even headless; FaceBits is only
        /// loaded when a graphics device exists.
        /// </summary>
        internal static byte[] RegionBits, FaceBits;
        /// <summary>
        /// Not created here: it is the host plugin's existing config entry, obtained through
        /// TryGetEntry.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        private AssetBundle bundle;
        private AssetBundle armorBundle;
        private AssetBundle cloakBundle;
        /// <summary>
        /// Gates Update; it becomes true only after all mesh and hash checks in Awake pass.
        /// </summary>
        private bool ready;
        /// <summary>
        /// The realtime value before which Update skips its player scan.
        /// </summary>
        private float next;
        private void Awake()
        {
            Instance=this;
            try{
                // The host must be loaded, have a live instance and already own the
                // Author/AuthorMode entry, or Awake stops here.
                if(!Chainloader.PluginInfos.TryGetValue("com.evdabex.vlcejesterarmor",out PluginInfo host)
                    || !host.Instance || !host.Instance.Config.TryGetEntry(new ConfigDefinition("Author","AuthorMode"),out Enabled))
                    throw new InvalidOperationException("Chaos Armor host AuthorMode unavailable");
                if(Chainloader.PluginInfos.ContainsKey("com.evdabex.taylorv5test"))
                    throw new InvalidOperationException("Standalone F8 Zalriro test must be disabled before author integration");
                string dir=Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
                string p=Path.Combine(dir,"zalriro_v5_authorized_test_candidate"),
                    maskPath=Path.Combine(dir,"Body_Imported_Equipment_Visibility.bytes");
                // Both files are hashed before any use; a mismatch throws with the file name and
                // ends Awake.
                RequireHash(p,"6C2E51EEEA7BBCED0BBEB7A14C2A28023B8274F90955D792F099B57D41B89709");
                RequireHash(maskPath,"AB79EACE538EEED37031B9CE9ADE92BEF39B79CAC7CCEA8E728AEB8D4039C9A5");
                RegionBits=File.ReadAllBytes(maskPath);
                // Item registration runs before the headless check, so a host without a graphics
                // device still registers items.
                ZalriroSilverItems.Initialize();
                ZalriroWolfCloakItems.Initialize(Info,Error);
                // Without a graphics device only the items are registered;
                // rendering is skipped.
                if(SystemInfo.graphicsDeviceType==UnityEngine.Rendering.GraphicsDeviceType.Null){
                    Info("ZALRIRO_SILVER headless host: item registration enabled; author rendering inactive"); return;
                }
                bundle=AssetBundle.LoadFromFile(p);
                if(!bundle)throw new InvalidOperationException("Bundle unavailable");
                RequireHash(Path.Combine(dir,"nh_zalriro_silverarmor"),"D5C52519793EE054BC64212FD20D1DFF0AE4CBACAFA4331109AE7E9241550738");
                RequireHash(Path.Combine(dir,"Armor_Body_FaceMask.bytes"),"337E81265C4DFF00EEF9A26B42CC2C8B734199B9EF87595EEABBB22EB50C3790");
                FaceBits=File.ReadAllBytes(Path.Combine(dir,"Armor_Body_FaceMask.bytes"));
                armorBundle=AssetBundle.LoadFromFile(Path.Combine(dir,"nh_zalriro_silverarmor"));
                // The armour bundle must hold exactly three assets, one per entry of
                // ZalriroSilverItems.Slots used below.
                if(!armorBundle||armorBundle.GetAllAssetNames().Length!=3)throw new InvalidOperationException("Armor bundle contract");
                Prefabs=new GameObject[5];
                // Armour prefabs go in slots 2 to 4, in the order of ZalriroSilverItems.Slots;
                // slots 0 and 1 hold Body and Pants.
                for(int i=0;i<3;i++){Prefabs[i+2]=armorBundle.LoadAsset<GameObject>("taylorsilver_"+ZalriroSilverItems.Slots[i].ToLowerInvariant());if(!Prefabs[i+2])throw new InvalidOperationException("Armor component missing");}
                // Body and Pants must each have exactly one skinned renderer with 53 bones, 53
                // bind poses and a root bone named Hips.
                for(int i=0;i<2;i++){
                    string part=i==0?"Body":"Pants";
                    Prefabs[i]=bundle.LoadAsset<GameObject>("ZalriroV5_"+part);
                    SkinnedMeshRenderer[] r=Prefabs[i]?Prefabs[i].GetComponentsInChildren<SkinnedMeshRenderer>(true):null;
                    if(r==null||r.Length!=1||!r[0].sharedMesh||r[0].bones.Length!=53||r[0].sharedMesh.bindposes.Length!=53||!r[0].rootBone||r[0].rootBone.name!="Hips")
                        throw new InvalidOperationException("Native53 component contract failed "+part);
                }
                if(bundle.GetAllAssetNames().Length!=2)throw new InvalidOperationException("Gearless bundle must contain only Body and Pants prefabs");
                Mesh body=Prefabs[0].GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMesh;
                // The returned copy is discarded; the call only serves to throw when the mesh or
                // mask does not match.
                V5ImportedVisibilityGuard.Validate(body,RegionBits);
                // Each int index takes four bytes, so 3 triangles give 9 indices and 36 bytes;
                // BlockCopy copies them in the machine's byte order.
                byte[] tris=new byte[body.triangles.Length*4];Buffer.BlockCopy(body.triangles,0,tris,0,tris.Length);
                using(SHA256 sh=SHA256.Create()){if(BitConverter.ToString(sh.ComputeHash(tris)).Replace("-","")!="DD7C5A17F1CD6A0FB7CD1517A417FF974B67270D57840D9DD5854281A2803047")throw new InvalidOperationException("Exact source triangle stream for equipment hiding");}
                // ready is set before the cloak loads, so a cloak failure cannot undo the accepted
                // armour.
                ready=true;TryLoadCloak(dir);
                Info("ZALRIRO_V5_AUTHOR 0.5.10 READY assemblySHA256="+Hash(typeof(Plugin).Assembly.Location)
                    +" bundleSHA256="+BuildContract.BundleSHA256
                    +" sourceSHA256="+BuildContract.SourceSHA256
                    +" F8=True silverArmor=True oldAvatarExcluded=True AuthorMode=True"
                    +" nativeAnimatorRetained=True liveVisualGate=PENDING");
            }catch(Exception ex){Logger.LogError("ZALRIRO_V5_TEST safely disabled; vanilla retained: "+ex);}
        }
        /// <summary>
        /// Tracks every component Update adds, so OnDestroy can remove them.
        /// </summary>
        private readonly List<ZalriroV5Appearance> appearances=new List<ZalriroV5Appearance>();
        private void TryLoadCloak(string directory)
        {
            try
            {
                // The cloak is optional: accept it only after its hash, asset
                // count and two renderers verify.
                string c=Path.Combine(directory,"nh_zalriro_wolfcloak");
                RequireHash(c,"C1915510D2676F2EA1C48547D64E531E661FA00926F3AA7C2FFE8A1AE5152F42");
                cloakBundle=AssetBundle.LoadFromFile(c);
                if(!cloakBundle||cloakBundle.GetAllAssetNames().Length!=1)
                    throw new InvalidOperationException("One custom cloak asset required");
                // The single cloak asset is looked up by the cloak item id.
                CloakPrefab=cloakBundle.LoadAsset<GameObject>(ZalriroWolfCloakItems.ItemId);
                SkinnedMeshRenderer[] rs=CloakPrefab?CloakPrefab.GetComponentsInChildren<SkinnedMeshRenderer>(true):null;
                // The cloak must have exactly two skinned renderers and no Animator anywhere in
                // its hierarchy.
                if(rs==null||rs.Length!=2||CloakPrefab.GetComponentsInChildren<Animator>(true).Length!=0)
                    throw new InvalidOperationException("Cloak two-renderer contract");
                ZalriroWolfCloakItems.PrepareVisualTemplate(CloakPrefab);
                Info("ZALRIRO_WOLF_CLOAK_ASSET verified hash="+ZalriroWolfCloakBuildContract.BundleSHA256+" physics=Pending");
            }
            catch(Exception e){CloakPrefab=null;Info("ZALRIRO_WOLF_CLOAK_UNAVAILABLE acceptedZalriroPreserved=True error="+e.Message);}
        }
        /// <summary>
        /// Streams the file and returns 64 uppercase hex characters without dashes, the same form
        /// as the expected constants.
        /// </summary>
        internal static string Hash(string p){using(FileStream s=File.OpenRead(p))using(SHA256 h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(s)).Replace("-","");}
        /// <summary>
        /// The comparison is case-sensitive, so expected hashes must be written in uppercase.
        /// </summary>
        internal static void RequireHash(string p,string h){if(Hash(p)!=h)throw new InvalidOperationException("Payload mismatch "+Path.GetFileName(p));}
        private void Update()
        {
            // Scans at most every 0.5 s of real time: a pass at 10.2 s sets next to 10.7 s.
            if(!ready||Time.realtimeSinceStartup<next)return;next=Time.realtimeSinceStartup+0.5f;
            foreach(Player p in UnityEngine.Object.FindObjectsByType<Player>(FindObjectsSortMode.None))
            {
                // A player that already has the component is skipped, so each player gets it only
                // once.
                if(!p || p.GetComponent<ZalriroV5Appearance>())continue;
                // Armour stands and objects whose VisEquipment is not marked as a player are
                // skipped.
                VisEquipment eq=p.GetComponent<VisEquipment>();if(!eq||!eq.m_isPlayer||eq.m_isArmorStand)continue;
                // The component is added and recorded before Initialize runs, so OnDestroy still
                // finds it if Initialize throws.
                var a=p.gameObject.AddComponent<ZalriroV5Appearance>();appearances.Add(a);a.Initialize(p,eq);
            }
        }
        private void OnDestroy()
        {
            ready=false;
            // Entries already destroyed elsewhere test false and are skipped.
            foreach(ZalriroV5Appearance a in appearances)if(a)UnityEngine.Object.Destroy(a);
            ZalriroWolfCloakItems.Shutdown();
            ZalriroSilverItems.Shutdown();
            CloakPrefab=null;
            // Unload(false) releases the bundle but leaves assets already loaded from it in
            // memory.
            if(cloakBundle)cloakBundle.Unload(false);
            if(armorBundle)armorBundle.Unload(false);
            if(bundle)bundle.Unload(false);
        }
        internal static void Info(string s){if(Instance)Instance.Logger.LogInfo(s);}
        /// <summary>
        /// Logs at error level and, like Info, needs a live Instance.
        /// </summary>
        internal static void Error(Exception e){if(Instance)Instance.Logger.LogError("ZALRIRO_V5_TEST vanilla restored: "+e);}
    }
}
