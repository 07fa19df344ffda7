/*
 * Tests for the wolf cloak's cloth, built directly from hand-made objects. Make assembles one
 * world: a CapeWolf donor in ObjectDB with a chosen number of MeshCloths; a player whose native
 * skeleton carries a sphere and a capsule collider listed in VisEquipment.m_clothColliders; and a
 * separately placed fitted skeleton holding the cloak root, mantle and drape. All of this goes to
 * ZalriroWolfCloak along with an owned-object list and a line sink. The tests drive Tick,
 * StandIn.Engine.Step and MagicaManager.RaisePreSimulation. They check visibility, log lines,
 * pinned vertices and where the collider clones sit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LanmeVio;
using MagicaCloth2;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using VertexAttribute = MagicaCloth2.VertexAttribute;

/// <summary>The wolf cloak's cloth, begun behind the art and identity checks: the cloak is built directly.</summary>
public class CloakTests : HostTest
{
    /// <summary>
    /// A collider kind that is neither sphere nor capsule, used to show that the conversion refuses
    /// kinds it does not know.
    /// </summary>
    sealed class OtherCollider : ColliderComponent { }

    /// <summary>
    /// Holds everything Make builds, so a test can reach bones by name. Owned and Lines are handed
    /// to the cloak to collect what it creates and logs.
    /// </summary>
    sealed class World
    {
        public ZalriroWolfCloak Cloak;
        public GameObject Root;
        public SkinnedMeshRenderer Mantle, Drape, Fitted;
        public VisEquipment Equipment;
        public Transform[] FittedBones, NativeBones;
        public MagicaSphereCollider Sphere;
        public MagicaCapsuleCollider Capsule;
        public readonly List<UnityEngine.Object> Owned = new List<UnityEngine.Object>();
        public readonly List<string> Lines = new List<string>();
        /// <summary>
        /// Single throws unless exactly one bone has that name.
        /// </summary>
        public Transform Fit(string name) { return FittedBones.Single(b => b.name == name); }
        public Transform Native(string name) { return NativeBones.Single(b => b.name == name); }
        /// <summary>
        /// Only the fourth hash slot varies: the cloak item's stable hash when worn, 0 when not.
        /// </summary>
        public void Wear(bool on) { Equipment.SetItemHashes(0, 0, 0, on ? ZalriroWolfCloakItems.ItemId.GetStableHashCode() : 0); }
    }

    static T Table<T>(string name)
    {
        // Reads a private static field by name. If no field has that name, GetField returns null
        // and the GetValue call throws.
        return (T)typeof(ZalriroWolfCloakContract).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    }

    static Material CapeMaterial()
    {
        // Three texture properties. The main test later checks that _MetallicGlossMap is still on
        // the cloak's drape material.
        var shader = new Shader("Custom/Creature", true, ("_MainTex", ShaderPropertyType.Texture), ("_BumpMap", ShaderPropertyType.Texture), ("_MetallicGlossMap", ShaderPropertyType.Texture));
        return new Material(shader);
    }

    static SkinnedMeshRenderer Skin(GameObject owner, Mesh mesh, Transform[] bones, Transform root)
    {
        // Each bind pose is the bone's worldToLocal times the renderer's localToWorld, taken now.
        // The renderer's object must therefore already be placed under its parent when Skin is
        // called.
        mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * owner.transform.localToWorldMatrix).ToArray();
        var skin = owner.AddComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = mesh; skin.bones = bones; skin.rootBone = root;
        return skin;
    }

    /// <summary>The 84-vertex drape that the contract's tables describe; positions are the test's own.</summary>
    static Mesh DrapeMesh()
    {
        float[] uv = Table<float[]>("SourceUv"), weights = Table<float[]>("SourceWeights");
        int[] indices = Table<int[]>("SourceIndices");
        var mesh = new Mesh { name = "Drape" };
        // Twelve vertices per row, 0.05 m apart, with rows 0.08 m lower each time, which makes
        // seven rows. Vertex 13 sits at (0.05, -0.08, -0.1).
        mesh.vertices = Enumerable.Range(0, 84).Select(i => new Vector3(i % 12 * 0.05f, -i / 12 * 0.08f, -0.1f)).ToArray();
        mesh.triangles = Table<int[]>("SourceTriangles");
        // The tables are flat: two UV floats per vertex, and four indices and four weights per
        // vertex. Vertex 3 reads uv[6], uv[7] and indices and weights [12..15].
        mesh.uv = Enumerable.Range(0, 84).Select(i => new Vector2(uv[2 * i], uv[2 * i + 1])).ToArray();
        mesh.boneWeights = Enumerable.Range(0, 84).Select(i => new BoneWeight
        {
            boneIndex0 = indices[4 * i], boneIndex1 = indices[4 * i + 1], boneIndex2 = indices[4 * i + 2], boneIndex3 = indices[4 * i + 3],
            weight0 = weights[4 * i], weight1 = weights[4 * i + 1], weight2 = weights[4 * i + 2], weight3 = weights[4 * i + 3]
        }).ToArray();
        return mesh;
    }

    /// <summary>A CapeWolf item in ObjectDB with that many MeshCloths, each over its own 84-vertex skinned renderer.</summary>
    static void Donor(int cloths)
    {
        // Each call creates a new ObjectDB. Each cloth gets its own renderer with 84 vertices and
        // 252 indices.
        var db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        var donor = new GameObject("CapeWolf");
        db.m_items.Add(donor);
        for (int i = 0; i < cloths; i++)
        {
            GameObject cape = Build.Child(donor, "cape" + i);
            var skin = cape.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = Build.Mesh(84, 84 * 3);
            skin.sharedMaterial = CapeMaterial();
            cape.AddComponent<MagicaCloth>().SerializeData.sourceRenderers = new List<Renderer> { skin };
        }
    }

    static World Make(int donorCloths)
    {
        Donor(donorCloths);
        var w = new World();
        Player player = Build.Player(false);
        w.Equipment = player.GetComponent<VisEquipment>();

        GameObject native = Build.Child(player.gameObject, "Visual");
        w.NativeBones = Build.Skeleton(native.transform);
        // Spine2 is turned on the native skeleton only. The two poses then differ, so a clone that
        // copied world transforms would fail Follows.
        w.Native("Spine2").localRotation = Quaternion.Euler(0f, 0f, -15f);
        SkinnedMeshRenderer nativeBody = Skin(Build.Child(native, "body"), Build.Mesh(12, 36), w.NativeBones, w.Native("Hips"));
        GameObject sphere = Build.Child(w.Native("Spine2").gameObject, "ClothCollider_Chest");
        sphere.transform.localPosition = new Vector3(0.05f, 0.02f, 0.1f);
        sphere.transform.localRotation = Quaternion.Euler(10f, 20f, 30f);
        w.Sphere = sphere.AddComponent<MagicaSphereCollider>();
        // The centre and size are set to the sphere's own values, which the clone must carry over.
        w.Sphere.center = new Vector3(0f, 0.01f, 0f); w.Sphere.SetSize(new Vector3(0.12f, 0f, 0f));
        // The capsule sits on a child of the bone, so the nearest native bone above it is found.
        GameObject holder = Build.Child(w.Native("LeftForeArm").gameObject, "holder");
        holder.transform.localPosition = new Vector3(0f, 0.04f, 0f);
        GameObject capsule = Build.Child(holder, "ClothCollider_LeftArm");
        // Together with the holder's offset, this rotation puts the capsule away from its bone in
        // both position and angle.
        capsule.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
        w.Capsule = capsule.AddComponent<MagicaCapsuleCollider>();
        w.Capsule.direction = MagicaCapsuleCollider.Direction.Y; w.Capsule.reverseDirection = true;
        w.Capsule.radiusSeparation = true; w.Capsule.alignedOnCenter = false;
        // Direction, reverse, radius separation, alignment, centre and size are all set, and the
        // main test checks each of them on the clone.
        w.Capsule.center = new Vector3(0f, 0.1f, 0f); w.Capsule.SetSize(new Vector3(0.05f, 0.04f, 0.3f));
        // Sphere first, then capsule. The cloth's collider list later holds their clones at
        // indices 0 and 1 in the same order.
        w.Equipment.m_clothColliders = new List<ColliderComponent> { w.Sphere, w.Capsule };

        var fitted = new GameObject("Fitted");
        // The fitted skeleton stands elsewhere and is turned 90° about y, so a clone's world pose
        // can only match by mapping through the bones.
        fitted.transform.SetPositionAndRotation(new Vector3(2f, 0f, 1f), Quaternion.Euler(0f, 90f, 0f));
        w.FittedBones = Build.Skeleton(fitted.transform);
        w.Fitted = Skin(Build.Child(fitted, "body"), Build.Mesh(12, 36), w.FittedBones, w.Fit("Hips"));
        w.Root = Build.Child(fitted, "NH_ZalriroWolfCloak_Owned");
        w.Mantle = Skin(Build.Child(w.Root, "Mantle"), Build.Mesh(30, 60), w.FittedBones, w.Fit("Hips"));
        // The drape's bones are taken from the fitted skeleton in the order of SourceNames, which
        // is the order the SourceIndices bone indices refer to.
        w.Drape = Skin(Build.Child(w.Root, "Drape"), DrapeMesh(), Table<string[]>("SourceNames").Select(w.Fit).ToArray(), w.Fit("Hips"));
        Material drape = CapeMaterial();
        // Each texture is named after its property, so the test can tell which map ended up where.
        foreach (string property in new[] { "_MainTex", "_BumpMap", "_MetallicGlossMap" }) drape.SetTexture(property, new Texture2D(4, 4) { name = property });
        w.Drape.sharedMaterial = drape;

        w.Cloak = new ZalriroWolfCloak(w.Root, w.Mantle, w.Drape, w.Fitted, nativeBody, w.Equipment, player, w.Owned, w.Lines.Add);
        return w;
    }

    /// <summary>The clone stands on the fitted bone as the native collider stands on the native bone.</summary>
    static void Follows(Component clone, Transform fitted, Transform native, Component collider)
    {
        // The expected pose puts the collider in the native bone's local space and then back to
        // world through the fitted bone. The rotation is fitted·native⁻¹·collider. The tolerances
        // are 1e-4 m and 0.05°.
        Vector3 position = fitted.TransformPoint(native.InverseTransformPoint(collider.transform.position));
        Quaternion rotation = fitted.rotation * Quaternion.Inverse(native.rotation) * collider.transform.rotation;
        Assert.True(Vector3.Distance(position, clone.transform.position) < 1e-4f, "clone position " + clone.transform.position + " expected " + position);
        Assert.True(Quaternion.Angle(rotation, clone.transform.rotation) < 0.05f, "clone rotation off");
    }

    [Fact]
    public void WornCloakBuildsShowsAndItsCollidersFollowTheFittedBones()
    {
        World w = Make(1);
        using (w.Cloak)
        {
            // Not yet worn: Tick keeps the root inactive and both renderers off.
            w.Cloak.Tick();
            Assert.False(w.Root.activeSelf);
            Assert.False(w.Mantle.enabled || w.Drape.enabled);

            w.Wear(true);
            // Once worn, one Tick prepares the build and logs two clones and two measured
            // colliders. The simulation is not ready yet, and the renderers stay off until the
            // engine steps.
            w.Cloak.Tick();
            Assert.Contains(w.Lines, l => l.StartsWith("ZALRIRO_WOLF_CLOAK_BUILD prepared=True") && l.Contains("colliderClones=2 measuredCloakColliders=2"));
            Assert.False(w.Cloak.SimulationReady);
            Assert.False(w.Mantle.enabled || w.Drape.enabled);

            StandIn.Engine.Step();
            // After one engine step, the next Tick completes the build: the simulation is ready,
            // both renderers are on, success is logged and no FAILED line appears.
            w.Cloak.Tick();
            Assert.True(w.Cloak.SimulationReady);
            Assert.True(w.Mantle.enabled && w.Drape.enabled);
            Assert.Contains(w.Lines, l => l.StartsWith("ZALRIRO_WOLF_CLOAK_BUILD_COMPLETE success=True"));
            Assert.DoesNotContain(w.Lines, l => l.Contains("FAILED"));

            MagicaCloth cloth = w.Drape.GetComponent<MagicaCloth>();
            VertexAttribute[] attributes = cloth.GetSerializeData2().vertexAttributeList.Single();
            // Among the 84 drape vertices, exactly the CollarPins ones are Fixed. They are
            // compared in ascending index order.
            Assert.Equal(ZalriroWolfCloakContract.CollarPins, Enumerable.Range(0, 84).Where(i => attributes[i] == VertexAttribute.Fixed));
            // The drape now uses an owned material that still carries the _MetallicGlossMap
            // texture named after its property.
            Assert.Contains(w.Drape.sharedMaterial, w.Owned);
            Assert.Equal("_MetallicGlossMap", w.Drape.sharedMaterial.GetTexture("_MetallicGlossMap").name);
            List<ColliderComponent> colliders = cloth.SerializeData.colliderCollisionConstraint.colliderList;
            // The two clones come first and two more colliders follow. colliders[2] is checked
            // against the fitted LeftFoot below.
            Assert.Equal(4, colliders.Count);
            var sphere = Assert.IsType<MagicaSphereCollider>(colliders[0]);
            var capsule = Assert.IsType<MagicaCapsuleCollider>(colliders[1]);
            Assert.Equal(w.Sphere.GetSize(), sphere.GetSize());
            Assert.Equal(w.Sphere.center, sphere.center);
            Assert.Equal(w.Capsule.GetSize(), capsule.GetSize());
            Assert.Equal(w.Capsule.center, capsule.center);
            Assert.True(capsule.direction == MagicaCapsuleCollider.Direction.Y && capsule.reverseDirection && capsule.radiusSeparation && !capsule.alignedOnCenter);
            Follows(sphere, w.Fit("Spine2"), w.Native("Spine2"), w.Sphere);
            Follows(capsule, w.Fit("LeftForeArm"), w.Native("LeftForeArm"), w.Capsule);

            // Fitted bones move: the clones follow before the simulation step and in Tick.
            w.Fit("Spine2").localRotation = Quaternion.Euler(0f, 30f, 40f);
            w.Fit("Spine2").localPosition += new Vector3(0.1f, 0f, 0.05f);
            // The clones must already follow the moved Spine2 when the pre-simulation event fires.
            MagicaManager.RaisePreSimulation();
            Follows(sphere, w.Fit("Spine2"), w.Native("Spine2"), w.Sphere);
            Follows(capsule, w.Fit("LeftForeArm"), w.Native("LeftForeArm"), w.Capsule);
            w.Native("LeftForeArm").localRotation = Quaternion.Euler(25f, 0f, 0f);
            w.Fit("LeftFoot").localRotation = Quaternion.Euler(0f, 0f, 50f);
            // After the native forearm and the fitted foot move, Tick puts the capsule clone back
            // in step. colliders[2] stays at the given local offset from the fitted LeftFoot.
            w.Cloak.Tick();
            Follows(capsule, w.Fit("LeftForeArm"), w.Native("LeftForeArm"), w.Capsule);
            Transform foot = w.Fit("LeftFoot");
            Assert.True(Vector3.Distance(foot.position + foot.rotation * new Vector3(0.025261050f, -0.122220380f, 0.082792330f), colliders[2].transform.position) < 1e-4f);

            w.Wear(false);
            // Taking the cloak off turns the renderers off and deactivates the root, the sphere
            // clone and colliders[2].
            w.Cloak.Tick();
            Assert.False(w.Mantle.enabled || w.Drape.enabled);
            Assert.False(w.Root.activeSelf || sphere.gameObject.activeSelf || colliders[2].gameObject.activeSelf);
            w.Wear(true);
            // Wearing it again brings everything back within one Tick, with no further engine
            // step.
            w.Cloak.Tick();
            Assert.True(w.Mantle.enabled && w.Drape.enabled && sphere.gameObject.activeSelf);
        }
        // Disposing the cloak at the end of the using block leaves the mantle disabled.
        Assert.False(w.Mantle.enabled);
    }

    [Fact]
    public void DonorWithoutOneSource84MeshClothFailsTheCapeAlone()
    {
        // Two donor MeshCloths instead of the single one the cloak needs.
        World w = Make(2);
        using (w.Cloak)
        {
            w.Wear(true);
            w.Cloak.Tick();
            StandIn.Engine.Step();
            w.Cloak.Tick();
            // Exactly one failure line names source84, even across two Ticks.
            Assert.Single(w.Lines, l => l.StartsWith("ZALRIRO_WOLF_CLOAK_FAILED capeOnlyDisabled=True") && l.Contains("source84"));
            Assert.DoesNotContain(w.Lines, l => l.StartsWith("ZALRIRO_WOLF_CLOAK_BUILD"));
            Assert.False(w.Mantle.enabled || w.Drape.enabled || w.Root.activeSelf || w.Cloak.SimulationReady);
            // Only the cape is disabled: the fitted body stays enabled and active.
            Assert.True(w.Fitted.enabled && w.Fitted.gameObject.activeInHierarchy);
        }
    }

    [Fact]
    public void ConversionRefusesOtherKindsAndLostOrNonFinitePoses()
    {
        Transform native = new GameObject("Spine2").transform, fitted = new GameObject("Spine2").transform;
        OtherCollider other = Build.Child(native.gameObject, "other").AddComponent<OtherCollider>();
        // A collider kind other than sphere or capsule is refused at construction.
        Assert.Throws<InvalidOperationException>(() => new ZalriroWolfCloakColliderConversion(other, native, fitted, new GameObject("clone")));

        MagicaSphereCollider sphere = Build.Child(native.gameObject, "sphere").AddComponent<MagicaSphereCollider>();
        var conversion = new ZalriroWolfCloakColliderConversion(sphere, native, fitted, new GameObject("clone"));
        fitted.position = new Vector3(float.NaN, 0f, 0f);
        // A non-finite fitted bone pose makes Refresh throw. Once the position is finite again,
        // Refresh succeeds.
        Assert.Throws<InvalidOperationException>(() => conversion.Refresh());
        fitted.position = Vector3.one;
        conversion.Refresh();
        UnityEngine.Object.DestroyImmediate(sphere.gameObject);
        // After the source collider's object is destroyed, Refresh throws instead of using the
        // lost pose.
        Assert.Throws<InvalidOperationException>(() => conversion.Refresh());
    }
}
