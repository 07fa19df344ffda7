/*
 * Builds, gates and tears down a Magica Cloth mesh-cloth simulation for a cape drape skinned to a
 * fitted Zalriro body, switched by the player's equipped shoulder item. The constructor checks
 * that the owner holds exactly the mantle and drape renderers, that the drape matches a fixed
 * 84-vertex contract (triangles, UVs, stored weight bytes, influences), and that both renderers
 * use only fitted bones, then leaves everything hidden and inactive. Tick runs repeatedly: a
 * matching item triggers PrepareBuild, StartBuild follows on a later frame, and the build callback
 * sets flags that Tick then checks. Any exception goes through Fail, which disables only this
 * cape.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using HarmonyLib;
using MagicaCloth2;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using VertexAttribute = MagicaCloth2.VertexAttribute;

namespace LanmeVio {
    public sealed class ZalriroWolfCloak : IDisposable {
        /// <summary>
        /// True only after the build callback reported success and nothing has failed or been
        /// disposed; Tick combines it with the equipped state to decide whether the renderers draw.
        /// </summary>
        public bool SimulationReady { get { return buildReturned && buildPassed && !failed && !disposed; } }
        private readonly GameObject root; private readonly SkinnedMeshRenderer mantle, drape, fittedBody, nativeBody;
        private readonly VisEquipment equipment; private readonly Player player; private readonly List<UnityEngine.Object> owned;
        /// <summary>
        /// Private field read by reflection; the constructor throws if it is missing, and Tick
        /// casts its value to int to test against the cloak item set.
        /// </summary>
        private readonly Action<string> log; private static readonly FieldInfo ShoulderHash = typeof(VisEquipment).GetField("m_currentShoulderItemHash", BindingFlags.Instance | BindingFlags.NonPublic);
        private ZalriroWolfCloakClearanceColliders clearanceColliders;
        /// <summary>
        /// The two build flags are volatile because they are written by the build-complete callback
        /// rather than by Tick.
        /// </summary>
        private MagicaCloth cloth; private PlayerClothWindShelter shelter; private volatile bool buildReturned, buildPassed;
        /// <summary>
        /// preparedFrame stamps the frame the root was activated so StartBuild waits at least one
        /// later frame; lastWanted holds the previous enabled state, not the previous equipped
        /// state.
        /// </summary>
        private bool buildPrepared, buildStarted, failed, disposed, lastWanted, completionLogged; private int preparedFrame;
        /// <summary>
        /// Measured in real time from PrepareBuild, so the limit also covers the frames spent
        /// before StartBuild.
        /// </summary>
        private float buildStart; private const float BuildDeadlineSeconds = 30f;
        /// <summary>
        /// Inactive clone objects, one per native cloth collider, also added to the owned list.
        /// </summary>
        private readonly List<GameObject> colliderRoots = new List<GameObject>();
        /// <summary>
        /// Each conversion pairs a native collider with its clone so RefreshColliders can re-sync
        /// them before simulation.
        /// </summary>
        private readonly List<ZalriroWolfCloakColliderConversion> colliderBindings = new List<ZalriroWolfCloakColliderConversion>();
        public ZalriroWolfCloak(GameObject ownedRoot, SkinnedMeshRenderer fittedMantle, SkinnedMeshRenderer stockDrape,
            SkinnedMeshRenderer fittedZalriroBody, SkinnedMeshRenderer nativePlayerBody,
            VisEquipment visEquipment, Player owner, List<UnityEngine.Object> ownedObjects, Action<string> info) {
            root=ownedRoot; mantle=fittedMantle; drape=stockDrape; fittedBody=fittedZalriroBody;
            nativeBody=nativePlayerBody; equipment=visEquipment; player=owner; owned=ownedObjects; log=info;
            if (!root || !mantle || !drape || !fittedBody || !nativeBody || !equipment || !player || owned == null)
                throw new ArgumentException("All cloak ownership references are required");
            // Deactivated before any check so nothing under the root runs or shows if validation
            // throws.
            root.SetActive(false);
            if (ShoulderHash == null) throw new InvalidOperationException("Exact shoulder equipment hash field unavailable");
            // Counts renderers in the whole subtree, inactive ones included, so an extra hidden
            // renderer also fails.
            if (root.GetComponentsInChildren<Renderer>(true).Length != 2 || mantle==drape ||
                !mantle.transform.IsChildOf(root.transform) || !drape.transform.IsChildOf(root.transform))
                throw new InvalidOperationException("One cloak owner must contain exactly the mantle and drape renderers");
            // The cloth component added later must be the only one under the root.
            if (root.GetComponentsInChildren<MagicaCloth>(true).Length != 0)
                throw new InvalidOperationException("Candidate must contain no stale/native serialized cloth component");
            // Validation runs before SetVisible(false), so a throw leaves the renderers as they
            // were but the root already inactive.
            ValidateSourceDrape(); ValidateFittedPalette(mantle); ValidateFittedPalette(drape); SetVisible(false);
            Info("ZALRIRO_WOLF_CLOAK prepared source84=True sourceUVWeightsTopology=True pins=" + string.Join(",", ZalriroWolfCloakContract.CollarPins.Select(x=>x.ToString()).ToArray()) + " pinOrigin=CandidateAuthored build=Pending");
        }
        private void ValidateSourceDrape() { ValidateSourceDrapeMesh(drape); }
        /// <summary>
        /// Static so the drape mesh can be checked without an instance. Order: shape and topology,
        /// triangle indices, UVs, raw stored weight bytes, then decoded influences.
        /// </summary>
        public static void ValidateSourceDrapeMesh(SkinnedMeshRenderer drape) {
            Mesh mesh = drape.sharedMesh;
            if (!mesh || !mesh.isReadable || mesh.vertexCount != 84 || mesh.subMeshCount != 1 || mesh.GetTopology(0) != MeshTopology.Triangles) throw new InvalidOperationException("Cloak requires readable unchanged source84 triangular drape");
            ZalriroWolfCloakContract.ValidateTriangleIdentity(mesh.GetTriangles(0));
            Vector2[] uv = mesh.uv; float[] flat = new float[uv.Length*2];
            // UVs are flattened as x,y pairs: vertex 3 lands at flat[6] and flat[7].
            for (int i=0;i<uv.Length;i++){flat[i*2]=uv[i].x;flat[i*2+1]=uv[i].y;}
            ZalriroWolfCloakContract.ValidateUv(flat); ValidateStoredDrapeWeights(mesh); var weights=mesh.boneWeights;
            if (weights.Length != 84) throw new InvalidOperationException("Exact fixed-four source84 weights required");
            // Every vertex is treated as having exactly four influences, so 84 vertices give 336
            // index and 336 weight slots; vertex 2 uses slots 8 to 11.
            byte[] counts = Enumerable.Repeat((byte)4,weights.Length).ToArray(); int[] indices=new int[weights.Length*4]; float[] flatWeights=new float[indices.Length];
            for(int i=0;i<weights.Length;i++){int b=i*4;var w=weights[i];indices[b]=w.boneIndex0;indices[b+1]=w.boneIndex1;indices[b+2]=w.boneIndex2;indices[b+3]=w.boneIndex3;flatWeights[b]=w.weight0;flatWeights[b+1]=w.weight1;flatWeights[b+2]=w.weight2;flatWeights[b+3]=w.weight3;}
            // Missing bones are passed as null names so the contract check decides how to treat
            // them.
            ZalriroWolfCloakContract.ValidateInfluences(drape.bones.Select(x=>x==null?null:x.name).ToArray(),counts,indices,flatWeights);
        }
        /// <summary>
        /// Hashes the blend-weight bytes as stored in the vertex buffer, not the decoded
        /// boneWeights, so a change in storage that decodes to the same weights is still caught.
        /// </summary>
        public static void ValidateStoredDrapeWeights(Mesh mesh) {
            const UnityEngine.Rendering.VertexAttribute attribute = UnityEngine.Rendering.VertexAttribute.BlendWeight;
            if (!mesh || mesh.vertexCount != 84 ||
                !mesh.HasVertexAttribute(attribute) ||
                mesh.GetVertexAttributeFormat(attribute) != VertexAttributeFormat.Float32 ||
                mesh.GetVertexAttributeDimension(attribute) != 4)
                throw new InvalidOperationException("Exact Float32x4 source84 weight storage required");
            // The attribute may sit in an interleaved stream, so its offset and that stream's
            // stride are both needed to find each vertex's 16 bytes.
            int stream = mesh.GetVertexAttributeStream(attribute);
            int offset = mesh.GetVertexAttributeOffset(attribute);
            int stride = mesh.GetVertexBufferStride(stream);
            byte[] bytes = new byte[84 * 16];
            using (Mesh.MeshDataArray data = Mesh.AcquireReadOnlyMeshData(mesh)) {
                NativeArray<byte> raw = data[0].GetVertexData<byte>(stream);
                for (int vertex=0; vertex<84; vertex++)
                    for (int i=0; i<16; i++)
                        bytes[vertex*16+i]=raw[vertex*stride+offset+i];
            }
            using (SHA256 sha = SHA256.Create()) {
                // Digest is rendered as uppercase hex with the dashes removed before comparing
                // with the fixed value.
                string actual=BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","");
                if (actual != "4762F04B6674445CB310B7D818973ADAB08EC648D60D545146A06F7FC8726FCA")
                    throw new InvalidOperationException("Drape exact stored weight bytes changed");
            }
        }
        /// <summary>
        /// Requires one bindpose per bone and a root bone, then checks every bone by reference
        /// against the fitted palette, so a native bone with the same name is rejected.
        /// </summary>
        private void ValidateFittedPalette(SkinnedMeshRenderer skin){
            if (!skin.sharedMesh || skin.sharedMesh.bindposes.Length != skin.bones.Length || !skin.rootBone) throw new InvalidOperationException("Cloak renderer requires complete candidate bindposes/root bone");
            Dictionary<string,Transform> unique=UniqueBones(fittedBody.bones);
            foreach(var bone in skin.bones){Transform mapped; if(!bone || !unique.TryGetValue(bone.name,out mapped)||mapped!=bone)throw new InvalidOperationException("Cloak has an unbound/native bone: "+(bone?bone.name:"null"));}
            // The root bone must be the fitted Transform named Hips, not merely any bone with that
            // name.
            Transform hips; if(!unique.TryGetValue("Hips",out hips)||skin.rootBone!=hips)throw new InvalidOperationException("Cloak root must be Zalriro's fitted Hips");
        }
        /// <summary>
        /// Ordinal name map; a null bone or a repeated name throws, so later lookups by name never
        /// pick between two Transforms.
        /// </summary>
        private static Dictionary<string,Transform> UniqueBones(Transform[] palette){var result=new Dictionary<string,Transform>(StringComparer.Ordinal);foreach(var bone in palette){if(!bone||result.ContainsKey(bone.name))throw new InvalidOperationException("Missing/ambiguous palette identity");result.Add(bone.name,bone);}return result;}
        /// <summary>
        /// Per-frame state machine: prepare once when the item is equipped, activate, start a frame
        /// later, then watch for deadline, failure or success and sync visibility. Any throw inside
        /// the try goes to Fail.
        /// </summary>
        public void Tick(){
            if(disposed || !root || !equipment)return;
            bool wanted=ZalriroWolfCloakItems.Matches((int)ShoulderHash.GetValue(equipment));
            // After a failure the cape only stays hidden; nothing is retried.
            if(failed){SetVisible(false);return;}
            try{
                // PrepareBuild runs at most once, since it sets buildPrepared first.
                if(wanted && !buildPrepared) PrepareBuild();
                // If the root was turned off between preparation and start, for example by
                // Restore, it is reactivated and the frame stamp renewed, which pushes StartBuild
                // back another frame.
                if(buildPrepared && !buildStarted && !root.activeInHierarchy){
                    root.SetActive(true);
                    preparedFrame=Time.frameCount;
                    foreach(var collider in colliderRoots) if(collider)collider.SetActive(true);
                    if(clearanceColliders!=null)clearanceColliders.SetActive(true);
                }
                // Starting only on a later frame gives the newly initialized components one active
                // frame before the build.
                if(buildPrepared && !buildStarted && Time.frameCount>preparedFrame){
                    StartBuild();
                }
                if(buildPrepared && !buildReturned && Time.realtimeSinceStartup-buildStart>BuildDeadlineSeconds)
                    throw new InvalidOperationException("Cloth runtime build exceeded 30 seconds; cape disabled only");
                // These checks repeat every Tick after the callback, so a later loss of validity
                // still fails the cape.
                if(buildReturned && !buildPassed) throw new InvalidOperationException("Magica runtime build reported failure; cape disabled only");
                if(buildReturned && !cloth.Process.InitDataResult.IsSuccess())
                    throw new InvalidOperationException("Magica did not accept the cloak rest initialization data; cape disabled only");
                // Validity is checked and the completion line logged only once.
                if(buildReturned && !completionLogged){
                    if(!cloth || !cloth.IsValid())throw new InvalidOperationException("Magica callback succeeded but cloth is invalid");
                    completionLogged=true;Info("ZALRIRO_WOLF_CLOAK_BUILD_COMPLETE success=True durationSeconds="+(Time.realtimeSinceStartup-buildStart)+" pins="+ZalriroWolfCloakContract.CollarPins.Length+" drapeVertices=84 nativeReferences=False");
                }
                bool enabled=wanted && SimulationReady;
                // Root and colliders stay active while equipped or while a build is in flight.
                // With the item removed mid-build (wanted false, prepared true, returned false)
                // they stay active but the renderers hide because enabled is false.
                root.SetActive(wanted || buildPrepared && !buildReturned);
                foreach(var collider in colliderRoots) if(collider)collider.SetActive(wanted || buildPrepared && !buildReturned);
                if(clearanceColliders!=null)clearanceColliders.SetActive(wanted || buildPrepared && !buildReturned);
                if(wanted || buildPrepared && !buildReturned)RefreshColliders();
                SetVisible(enabled);
                // Resets the cloth only when enabled rises from false to true, so a re-equip does
                // not reuse stale simulation state.
                if(enabled && !lastWanted && cloth)cloth.ResetCloth(false);
                lastWanted=enabled;
            }catch(Exception e){Fail(e);}
        }
        /// <summary>
        /// Sets buildPrepared and the deadline start before any step that can throw, so a failed
        /// preparation is not retried and falls to Fail through Tick.
        /// </summary>
        private void PrepareBuild(){
            buildPrepared=true;preparedFrame=Time.frameCount;buildStart=Time.realtimeSinceStartup;
            GameObject donor=Jotunn.Managers.PrefabManager.Instance.GetPrefab("CapeWolf");
            if(!donor)throw new InvalidOperationException("Live vanilla CapeWolf unavailable");
            // Picks stock cloth components that are mesh cloth with one skinned source renderer of
            // 84 vertices; exactly one must match.
            var sourceComponents=donor.GetComponentsInChildren<MagicaCloth>(true).Where(x=>x.SerializeData.clothType==ClothProcess.ClothType.MeshCloth && x.SerializeData.sourceRenderers != null && x.SerializeData.sourceRenderers.Count == 1 && x.SerializeData.sourceRenderers[0] is SkinnedMeshRenderer && ((SkinnedMeshRenderer)x.SerializeData.sourceRenderers[0]).sharedMesh && ((SkinnedMeshRenderer)x.SerializeData.sourceRenderers[0]).sharedMesh.vertexCount==84).ToArray();
            if(sourceComponents.Length != 1)throw new InvalidOperationException("No unique original CapeWolf source84 Magica configuration");
            var source = sourceComponents[0];
            var sourceRenderer = (SkinnedMeshRenderer)source.SerializeData.sourceRenderers[0];
            if (sourceRenderer.sharedMaterials.Length != 1 || !sourceRenderer.sharedMaterial || !sourceRenderer.sharedMaterial.shader || !sourceRenderer.sharedMaterial.shader.isSupported)
                throw new InvalidOperationException("Supported exact vanilla WolfCape material required");
            Material displayMaterial=ZalriroWolfCloakMaterials.Mantle(drape.sharedMaterial,owned);
            drape.sharedMaterial=displayMaterial;
            // Auto build is disabled right after adding the component so the build only happens
            // through StartBuild.
            cloth=drape.gameObject.AddComponent<MagicaCloth>();
            cloth.DisableAutoBuild();
            // Copies the stock settings, then replaces the source renderer with the drape and
            // clears paint maps and root bones so nothing still points at the stock prefab.
            cloth.SerializeData.Import(source.SerializeData, true);
            cloth.SerializeData.meshWriteMode=source.SerializeData.meshWriteMode;
            cloth.SerializeData.springConstraint = source.SerializeData.springConstraint.Clone();
            cloth.SerializeData.sourceRenderers=new List<Renderer>{drape};
            cloth.SerializeData.clothType=ClothProcess.ClothType.MeshCloth;cloth.SerializeData.paintMode=ClothSerializeData.PaintMode.Manual;cloth.SerializeData.paintMaps=new List<Texture2D>();cloth.SerializeData.rootBones=new List<Transform>();
            // Rejects any copied setting that references an outside Transform or object; those
            // cannot be remapped here.
            if (cloth.SerializeData.customSkinningSetting.enable ||
                cloth.SerializeData.normalAlignmentSetting.adjustmentTransform ||
                cloth.SerializeData.inertiaConstraint.anchor ||
                cloth.SerializeData.selfCollisionConstraint.syncPartner ||
                cloth.SerializeData.colliderCollisionConstraint.collisionBones.Count != 0 ||
                cloth.SerializeData.cullingSettings.distanceCullingReferenceObject)
                throw new InvalidOperationException("Stock cloth contains an unsupported external reference; do not bind it to native Zalriro");
            cloth.SerializeData.customSkinningSetting.skinningBones=new List<Transform>();
            cloth.SerializeData.cullingSettings.cameraCullingRenderers=new List<Renderer>();
            // Only the player's colliders are converted; colliders local to the stock item would
            // need their own mapping.
            if (source.SerializeData.colliderCollisionConstraint.colliderList.Count != 0)
                throw new InvalidOperationException("Unexpected item-local stock colliders require explicit reference mapping");
            cloth.SerializeData.colliderCollisionConstraint.colliderList=ClonePlayerColliders();
            clearanceColliders=new ZalriroWolfCloakClearanceColliders(fittedBody,owned);
            cloth.SerializeData.colliderCollisionConstraint.colliderList.AddRange(clearanceColliders.Colliders);
            // Unsubscribed in Dispose; the handler keeps collider clones in sync before each
            // simulation step.
            MagicaManager.OnPreSimulation += BeforeSimulation;
            cloth.SerializeData.colliderCollisionConstraint.collisionBones=new List<Transform>();
            var data=cloth.GetSerializeData2();data.initData=new ClothInitSerializeData();data.selectionData=new SelectionData();
            data.preBuildData=new PreBuildSerializeData{enabled=false};
            data.boneAttributeDict=new Dictionary<Transform,VertexAttribute>();
            VertexAttribute[] attributes = new VertexAttribute[84];
            // All 84 vertices move freely except the collar pins, which are fixed to the skinned
            // pose.
            for(int i=0;i<attributes.Length;i++) attributes[i]=VertexAttribute.Move;
            foreach(int pin in ZalriroWolfCloakContract.CollarPins)attributes[pin]=VertexAttribute.Fixed;
            data.vertexAttributeList=new List<VertexAttribute[]>{attributes};
            // Replaces the empty init data assigned above with data built from the drape.
            data.initData=ZalriroWolfCloakInitialization.Create(cloth,drape);
            shelter=drape.gameObject.AddComponent<PlayerClothWindShelter>();
            root.SetActive(true);
            foreach(var collider in colliderRoots)collider.SetActive(true);
            clearanceColliders.SetActive(true);
            shelter.SetPlayer(player);
            // Auto build is disabled again after Initialize so initialization does not start a
            // build.
            cloth.Initialize(); cloth.DisableAutoBuild();
            Info("ZALRIRO_WOLF_CLOAK_BUILD prepared=True firstStartPending=True colliderClones="+colliderRoots.Count+" measuredCloakColliders="+clearanceColliders.Colliders.Count+" measurementSha256="+ZalriroWolfCloakClearanceColliders.MeasurementSha256);
        }
        private void StartBuild(){
            // Guards against disposal, failure or deactivation between preparation and this frame.
            if(!cloth||!root||!root.activeInHierarchy||disposed||failed)throw new InvalidOperationException("Prepared cloak lifecycle changed before manual construction");
            buildStarted=true;
            cloth.OnBuildComplete+=CompleteBuild;
            // A false return throws here and Tick routes it to Fail; the callback subscription
            // stays until Dispose.
            if(!cloth.BuildAndRun())throw new InvalidOperationException("Magica runtime build did not start");
            Info("ZALRIRO_WOLF_CLOAK_BUILD started renderer=source84 fittedBones=True freshPreBuild=True colliderClones="+colliderRoots.Count+" material=CapeWolf windShelter=Vanilla");
        }
        /// <summary>
        /// buildPassed is written before buildReturned, so once Tick sees the returned flag it also
        /// sees the result.
        /// </summary>
        private void CompleteBuild(MagicaCloth source,bool success){buildPassed=success;buildReturned=true;}
        /// <summary>
        /// Converts each native cloth collider to the fitted body: walks up from the collider to
        /// the nearest native palette bone, then uses the fitted bone of the same name. A collider
        /// under a child of native bone X binds to fitted X.
        /// </summary>
        private List<ColliderComponent> ClonePlayerColliders(){
            if(equipment.m_clothColliders == null||equipment.m_clothColliders.Count==0)throw new InvalidOperationException("Native cloth collider evidence unavailable");
            Dictionary<string,Transform> nativeByName=UniqueBones(nativeBody.bones),fittedByName=UniqueBones(fittedBody.bones);
            var result=new List<ColliderComponent>();
            HashSet<ColliderComponent> seen=new HashSet<ColliderComponent>();
            foreach(var collider in equipment.m_clothColliders){
                // Null or repeated colliders throw rather than being skipped.
                if(!collider||!seen.Add(collider))throw new InvalidOperationException("Null/duplicate native cloth collider");
                // Mirrored colliders are refused because their partner would also need mapping.
                if(collider.symmetryMode!=ColliderSymmetryMode.None||collider.symmetryTarget)throw new InvalidOperationException("Native collider symmetry requires an explicit fitted-target mapping");
                Transform source=collider.transform; for(;source&&!nativeByName.Values.Contains(source);source=source.parent);
                Transform target;if(!source||!fittedByName.TryGetValue(source.name,out target))throw new InvalidOperationException("Cannot map native collider to fitted bone");
                // Clones start inactive and are added to the owned list; Tick and PrepareBuild
                // activate them.
                GameObject clone=new GameObject("ZalriroWolfCloak_Collider_"+collider.name);clone.SetActive(false);owned.Add(clone);colliderRoots.Add(clone);
                var conversion=new ZalriroWolfCloakColliderConversion(collider,source,target,clone);colliderBindings.Add(conversion);result.Add(conversion.Collider);
            }
            return result;
        }
        private void RefreshColliders(){foreach(var binding in colliderBindings)binding.Refresh();if(clearanceColliders!=null)clearanceColliders.Refresh();}
        /// <summary>
        /// Called from the Magica pre-simulation event, outside Tick's try block, so it catches on
        /// its own; it does nothing before StartBuild or while the root is inactive.
        /// </summary>
        private void BeforeSimulation(){
            if(disposed||failed||!buildStarted||!root||!root.activeInHierarchy)return;
            try{RefreshColliders();}catch(Exception e){Fail(e);}
        }
        private void SetVisible(bool enabled){if(mantle)mantle.enabled=enabled;if(drape)drape.enabled=enabled;}
        private void Info(string message){if(log!=null)log(message);}
        /// <summary>
        /// Marks failure and hides and deactivates this cape's objects without destroying them;
        /// Dispose still does the cleanup.
        /// </summary>
        private void Fail(Exception e){failed=true;SetVisible(false);if(root)root.SetActive(false);foreach(var collider in colliderRoots)if(collider)collider.SetActive(false);if(clearanceColliders!=null)clearanceColliders.SetActive(false);Info("ZALRIRO_WOLF_CLOAK_FAILED capeOnlyDisabled=True error="+e.Message);}
        /// <summary>
        /// Hides and deactivates but keeps build state; clearing lastWanted makes the next enable
        /// reset the cloth, and the next Tick reactivates everything if the item is still equipped.
        /// </summary>
        public void Restore(){SetVisible(false);lastWanted=false;if(root)root.SetActive(false);foreach(var collider in colliderRoots)if(collider)collider.SetActive(false);if(clearanceColliders!=null)clearanceColliders.SetActive(false);}
        /// <summary>
        /// Runs once; unhooks the static event so the manager no longer calls into this instance,
        /// then destroys the added cloth and shelter. Objects in the owned list are not destroyed
        /// here.
        /// </summary>
        public void Dispose(){
            if(disposed)return;disposed=true;
            Restore();
            MagicaManager.OnPreSimulation-=BeforeSimulation;
            if(cloth)cloth.OnBuildComplete-=CompleteBuild;
            if(clearanceColliders!=null)clearanceColliders.Dispose();
            if(shelter)UnityEngine.Object.Destroy(shelter);
            if(cloth)UnityEngine.Object.Destroy(cloth);
        }
    }
}
