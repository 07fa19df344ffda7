/*
 * Shared setup for the tests that follow. HostTest clears the static state before every test: the
 * local player, the ZDOMan instance, the platform, the engine, the debug lines, the Jotunn
 * managers, the plugin registry and the graphics device type. Build then creates the objects the
 * plug-ins consume: skeletons, networked players, readable meshes, an asset contract, an aura
 * template and a weapon attachment. The assembly attribute turns off parallel test runs, because
 * all of that reset state is static and shared. Contract hashes the meshes it is given, so a test
 * must pass the same weapon and aura meshes that it later hands the plug-in.
 */
using System;
using System.Linq;
using ObtaTec;
using UnityEngine;
using UnityEngine.Rendering;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test starts in a fresh stand-in world.</summary>
public abstract class HostTest
{
    /// <summary>
    /// Field initializers run before the constructor body, so this count is taken before the reset.
    /// Log skips every source registered earlier, which keeps output from other tests out.
    /// </summary>
    readonly int firstLog = BepInEx.Logging.Logger.Sources.Count;

    /// <summary>What the plug-in logger of that name logged in this test.</summary>
    protected string Log(string source)
    {
        // Sources keep the order in which they were added, and every line of every matching source
        // is joined. When no source of that exact name appeared, the result is an empty string.
        return string.Join("\n", BepInEx.Logging.Logger.Sources.Skip(firstLog).Where(s => s.SourceName == source).SelectMany(s => s.Lines));
    }

    protected HostTest()
    {
        // Cleared first, so that a player from an earlier test is never treated as local here.
        Player.m_localPlayer = null;
        // Disposes an earlier test's ZDOMan. The step is skipped when no instance exists.
        if (ZDOMan.instance != null) ZDOMan.instance.Dispose();
        // Each test gets a new HostDistributionPlatform. AvatarTests casts it back to set
        // LocalUser.
        Splatform.PlatformManager.DistributionPlatform = new Splatform.HostDistributionPlatform();
        StandIn.Engine.Reset();
        Debug.Lines.Clear();
        Jotunn.Managers.PrefabManager.Reset();
        Jotunn.Managers.ItemManager.Reset();
        BepInEx.Bootstrap.Chainloader.PluginInfos.Clear();
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
    }
}

/// <summary>Inputs that the tests build and hand the plug-ins.</summary>
public static class Build
{
    /// <summary>A Native53 skeleton below parent, in ZalriroV5MotionData.Names order, each bone 0.1 m above its parent.</summary>
    public static Transform[] Skeleton(Transform parent)
    {
        var bones = new Transform[53];
        // The bones are built in index order, so each Parents entry must be negative (meaning the
        // given parent) or point at an earlier bone that already exists.
        for (int i = 0; i < 53; i++)
        {
            bones[i] = new GameObject(LanmeVio.ZalriroV5MotionData.Names[i]).transform;
            int p = LanmeVio.ZalriroV5MotionData.Parents[i];
            // Passing worldPositionStays false keeps the 0.1 m offset local. A bone three links
            // below the parent, with no rotations, therefore sits 0.3 m above it.
            bones[i].SetParent(p < 0 ? parent : bones[p], false);
            bones[i].localPosition = new Vector3(0f, 0.1f, 0f);
        }
        return bones;
    }

    /// <summary>A player with its equipment and a network view owned by this session; the local player when local.</summary>
    public static Player Player(bool local)
    {
        // Creates the ZDOMan once per test. The session value 1L it receives is the same one used
        // for the ZDOID and the ZDO owner below.
        if (ZDOMan.instance == null) new ZDOMan(1L);
        var owner = new GameObject("Player");
        // The object stays inactive while its components are added. Player's startup therefore
        // runs only at SetActive(true), after ZNetView holds its ZDO and VisEquipment is flagged
        // as a player's.
        owner.SetActive(false);
        // The instance ID keeps the ZDOIDs of two players built in one test apart.
        owner.AddComponent<ZNetView>().SetZDO(new ZDO(new ZDOID(1L, (uint)owner.GetInstanceID()), 1L));
        owner.AddComponent<VisEquipment>().m_isPlayer = true;
        Player player = owner.AddComponent<Player>();
        owner.SetActive(true);
        // global:: is needed because the method named Player hides the type for member access
        // inside Build.
        if (local) global::Player.m_localPlayer = player;
        return player;
    }

    public static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    /// <summary>A readable triangle mesh of that many vertices and indices; the seed varies its positions.</summary>
    public static Mesh Mesh(int vertices, int indices, float seed = 0f)
    {
        var mesh = new Mesh { name = "mesh" + vertices };
        // Only x depends on the seed, so two meshes with equal counts but different seeds get
        // different vertex hashes.
        mesh.vertices = Enumerable.Range(0, vertices).Select(i => new Vector3(i * 0.001f + seed, i % 7 * 0.01f, i % 13 * 0.02f)).ToArray();
        // Indices wrap with i % vertices, so each index is in range. Mesh(4, 6) gives the
        // triangles 0,1,2 and 3,0,1.
        mesh.triangles = Enumerable.Range(0, indices).Select(i => i % vertices).ToArray();
        return mesh;
    }

    /// <summary>
    /// One 64-character string fills both the source and the bundle digest fields.
    /// </summary>
    static readonly string Digest = new string('A', 64);

    /// <summary>A contract naming the test's own weapon and aura meshes.</summary>
    public static AssetContract Contract(Mesh weapon, Mesh aura)
    {
        // The identifying fields copy AssetContract's own constants. The counts 10906 and 7840
        // match WeaponMesh, which has 7840 × 3 indices. Only the four mesh hashes come from the
        // meshes passed in.
        return new AssetContract
        {
            itemId = AssetContract.ItemId, visualPrefab = AssetContract.VisualPrefab, visualAssetPath = AssetContract.VisualAssetPath,
            iconAssetPath = AssetContract.IconAssetPath, auraAssetPath = AssetContract.AuraAssetPath, sourceSha256 = Digest, bundleSha256 = Digest,
            vertices = 10906, triangles = 7840,
            meshVertexSha256 = AssetContract.VertexHash(weapon.vertices), meshTriangleSha256 = AssetContract.TriangleHash(weapon.triangles),
            auraVertexSha256 = AssetContract.VertexHash(aura.vertices), auraTriangleSha256 = AssetContract.TriangleHash(aura.triangles)
        };
    }

    public static Mesh WeaponMesh() { return Mesh(10906, 7840 * 3); }
    /// <summary>
    /// Same vertex count as the weapon, but 8094 indices (2698 triangles) and a 0.5 shift in x, so
    /// its hashes differ from the weapon's.
    /// </summary>
    public static Mesh AuraMesh() { return Mesh(10906, 8094, 0.5f); }

    /// <summary>The dark-purple aura template as the contract describes it: pulse, wisps and trail.</summary>
    public static GameObject Aura(Mesh pulseMesh)
    {
        var aura = new GameObject("JesterBladeAuraDarkPurple");
        // The shader has a colour _AuraTint and a float _Cull. The second argument is the flag
        // that PlayerShader in AvatarTests names supported.
        var shader = new Shader("Torvedor/JesterDarkPurpleAura", true, ("_AuraTint", ShaderPropertyType.Color), ("_Cull", ShaderPropertyType.Float));
        var material = new Material(shader);
        Color tint = new Color(66f / 255f, 16f / 255f, 107f / 255f, 1f);
        // In linear colour space the tint is stored after a conversion to linear and back to
        // gamma. In gamma space it is stored as given.
        material.SetColor("_AuraTint", QualitySettings.activeColorSpace == ColorSpace.Linear ? tint.linear.gamma : tint);
        material.SetFloat("_Cull", 1f);
        GameObject pulse = Child(aura, "BladePulse");
        pulse.AddComponent<MeshFilter>().sharedMesh = pulseMesh;
        // The pulse, the wisps and the trail all share this one material instance.
        pulse.AddComponent<MeshRenderer>().sharedMaterial = material;
        GameObject wisps = Child(aura, "BladeWisps");
        ParticleSystem particles = wisps.AddComponent<ParticleSystem>();
        // Particle modules are structs that write through to their system, so setting fields on a
        // local copy still changes the system.
        var main = particles.main; main.maxParticles = 32;
        var emission = particles.emission; emission.rateOverTime = 12f;
        wisps.AddComponent<ParticleSystemRenderer>().sharedMaterial = material;
        TrailRenderer trail = Child(aura, "BladeSwingTrail").AddComponent<TrailRenderer>();
        // The trail is created with a 0.16 s lifetime and with emitting off.
        trail.time = 0.16f; trail.emitting = false; trail.sharedMaterial = material;
        return aura;
    }

    /// <summary>A weapon attachment: "default" with the mesh and a box collider, and the four effect children.</summary>
    public static GameObject Attach(GameObject parent, Mesh mesh)
    {
        // With a null parent the attachment is a root object. Otherwise it is a child of the
        // parent.
        GameObject attach = parent == null ? new GameObject("attach") : Child(parent, "attach");
        GameObject visual = Child(attach, "default");
        visual.AddComponent<MeshFilter>().sharedMesh = mesh;
        visual.AddComponent<MeshRenderer>().sharedMaterial = new Material(new Shader("Custom/Creature", true));
        visual.AddComponent<BoxCollider>();
        float z = 0.1f;
        foreach (string name in new[] { "UpgraderGlow", "equiped", "Point Light", "flare" })
        {
            GameObject effect = Child(attach, name);
            // z is increased before use, so the four effects sit at z = 0.2, 0.3, 0.4 and 0.5, in
            // the order listed.
            effect.transform.localPosition = new Vector3(0f, 0f, z += 0.1f);
            effect.AddComponent<MeshRenderer>();
        }
        // Find searches only direct children, and these are direct children. Light and
        // ParticleSystem are added alongside the MeshRenderer that every effect already has.
        attach.transform.Find("Point Light").gameObject.AddComponent<Light>();
        attach.transform.Find("flare").gameObject.AddComponent<ParticleSystem>();
        return attach;
    }
}
