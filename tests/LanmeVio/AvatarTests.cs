/*
 * Tests for the LanmeVio avatar code. They cover an F8 press when the plug-in's gate fails, the
 * canonical-ID and state predicates, mirroring a skinned clone across x, base-only player
 * materials built from the body's native material, and the checks of the imported visibility
 * guard. Each test builds its own objects through Build. Output is read through HostTest.Log or
 * through a list whose Add method is passed to the code under test. Plugin.Enabled is static: the
 * F8 test sets it and puts it back to null when it ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanmeVio;
using NH_Zalriro;
using SELVOLIN.JesterCryV5;
using Splatform;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using Object = UnityEngine.Object;
using Plugin = LanmeVio.Plugin;

public class AvatarTests : HostTest
{
    [Fact]
    public void NonAuthorF8PublishesNoFlagAndBuildsNoVisual()
    {
        var host = new GameObject("BepInEx").AddComponent<VlceJesterArmorHost>();
        // The host is registered under its Guid before Plugin is added on the next line, so Plugin
        // can find it when it starts.
        BepInEx.Bootstrap.Chainloader.PluginInfos[VlceJesterArmorHost.Guid] = new BepInEx.PluginInfo { Instance = host };
        host.gameObject.AddComponent<Plugin>(); // borrows Author/AuthorMode as Enabled, then stops at the art hash
        // Set only after Plugin has been added. This test resets the static back to null at its
        // end.
        Plugin.Enabled.Value = true;
        Player player = Build.Player(true);
        // The appearance works from the player's own VisEquipment. A built visual would therefore
        // appear under the player, which is where the check below searches.
        player.gameObject.AddComponent<ZalriroV5Appearance>().Initialize(player, player.GetComponent<VisEquipment>());
        ZDO zdo = player.GetComponent<ZNetView>().GetZDO();
        // Runs the same checks twice: once with a platform user set and once with no local user at
        // all.
        foreach (ILocalUser user in new ILocalUser[] { new HostLocalUser(new PlatformUserID("Steam", "12345"), true), null })
        {
            ((HostDistributionPlatform)PlatformManager.DistributionPlatform).LocalUser = user;
            zdo.Set(AuthorState.Key, true); // a flag left on is revoked by the failed gate
            // Two presses per user, so that neither a first nor a repeated press sets the flag or
            // creates the visual.
            for (int press = 0; press < 2; press++)
            {
                Input.PressKey(KeyCode.F8);
                // Advances the engine so the key press is processed before the checks.
                StandIn.Engine.Step();
                Assert.False(zdo.GetBool(AuthorState.Key));
                // The search includes inactive children, so even a hidden visual would fail the
                // check.
                Assert.DoesNotContain(player.GetComponentsInChildren<Transform>(true), t => t.name == "NH_ZalriroV5_PrivateVisual");
            }
        }
        string log = Log("SELVOLIN VLCE Author Support — Zalriro V5");
        Assert.Contains("ZALRIRO_V5_TEST safely disabled", log);
        // Together with the next line, this shows that the F8 path and the restore path never
        // logged anything.
        Assert.DoesNotContain("ZALRIRO_AUTHOR_F8", log);
        Assert.DoesNotContain("vanilla restored", log);
        // Clears the static setting so later tests start without it.
        Plugin.Enabled = null;
    }

    [Fact]
    public void IdentityRefusesNonCanonicalFormsAndStateNeedsEveryCondition()
    {
        // The id is also the assertion message, so a failure names the form that was wrongly
        // accepted.
        foreach (string id in new[] { "Steam_0", "steam_1", "Steam_+1", "Steam_ 1", "Xbox_1", null })
            Assert.False(AuthorIdentity.ValidateCanonical(id), id);
        Assert.True(AuthorState.CanActivate(true, true, true, true, true));
        Assert.True(AuthorState.CanRender(true, true, true, true, true));
        for (int off = 0; off < 5; off++)
        {
            // Each pass turns off exactly one of the five conditions. For off = 2, c is {true,
            // true, false, true, true}. Both predicates must then return false, so every condition
            // is required.
            bool[] c = Enumerable.Range(0, 5).Select(i => i != off).ToArray();
            Assert.False(AuthorState.CanActivate(c[0], c[1], c[2], c[3], c[4]));
            Assert.False(AuthorState.CanRender(c[0], c[1], c[2], c[3], c[4]));
        }
    }

    static Vector3 Mirror(Vector3 v) { return new Vector3(-v.x, v.y, v.z); }

    [Fact]
    public void ConvertCloneMirrorsTheMeshAndRefusesWhatItCannotCopy()
    {
        var clone = new GameObject("Part");
        Transform bone = Build.Child(clone, "Hips").transform;
        bone.localPosition = new Vector3(0.3f, 1f, 0.2f);
        // The w value makes the quaternion nearly unit length: 0.01 + 0.04 + 0.09 + 0.86 ≈ 1.
        bone.localRotation = new Quaternion(0.1f, 0.2f, 0.3f, 0.927362f);
        var renderer = Build.Child(clone, "Body").AddComponent<SkinnedMeshRenderer>();
        Mesh source = Build.Mesh(4, 6, 0.1f);
        source.normals = new[] { Vector3.right, Vector3.up, new Vector3(0.6f, 0f, 0.8f), Vector3.forward };
        // The handedness w alternates between 1 and -1. Mirroring must negate both x and w, so
        // (0.8, 0, -0.6, 1) becomes (-0.8, 0, -0.6, -1).
        source.tangents = Enumerable.Range(0, 4).Select(i => new Vector4(0.8f, 0f, -0.6f, i % 2 == 0 ? 1f : -1f)).ToArray();
        source.bindposes = new[] { Matrix4x4.TRS(new Vector3(0.1f, 0.2f, 0.3f), Quaternion.Euler(10f, 20f, 30f), Vector3.one) };
        Vector3[] deltas = { new Vector3(0.01f, 0f, 0f), Vector3.zero, new Vector3(-0.02f, 0.01f, 0f), Vector3.up };
        // One delta array serves as the vertex, normal and tangent deltas. Its last entry,
        // Vector3.up, is unchanged by mirroring.
        source.AddBlendShapeFrame("Shape", 100f, deltas, deltas, deltas);
        renderer.sharedMesh = source;
        renderer.localBounds = new Bounds(new Vector3(0.5f, 1f, 0f), Vector3.one);
        var owned = new List<Object>();

        // The mirrored copy replaces sharedMesh and is added to owned. The source mesh object
        // itself is not reused.
        ZalriroV5CanonicalCoordinates.ConvertClone(clone, owned);
        Mesh copy = renderer.sharedMesh;
        Assert.NotSame(source, copy);
        Assert.Contains(copy, owned);
        Assert.Equal(source.vertices.Select(Mirror), copy.vertices);
        Assert.Equal(source.normals.Select(Mirror), copy.normals);
        Assert.Equal(source.tangents.Select(t => new Vector4(-t.x, t.y, t.z, -t.w)), copy.tangents);
        Matrix4x4 s = Matrix4x4.Scale(new Vector3(-1f, 1f, 1f));
        // A bind pose B is mirrored as S·B·S, where S scales x by -1.
        Assert.Equal(s * source.bindposes[0] * s, copy.bindposes[0]);
        int[] tris = source.triangles;
        // Mirroring reverses the winding, so the last two indices of each triangle swap. Source
        // 0,1,2,3,0,1 becomes 0,2,1,3,1,0.
        Assert.Equal(new[] { tris[0], tris[2], tris[1], tris[3], tris[5], tris[4] }, copy.triangles);
        Assert.Equal("Shape", copy.GetBlendShapeName(0));
        Assert.Equal(100f, copy.GetBlendShapeFrameWeight(0, 0));
        var dv = new Vector3[4]; var dn = new Vector3[4]; var dt = new Vector3[4];
        copy.GetBlendShapeFrameVertices(0, 0, dv, dn, dt);
        Assert.Equal(deltas.Select(Mirror), dv);
        Assert.Equal(deltas.Select(Mirror), dt);
        Assert.Equal(new Vector3(-0.3f, 1f, 0.2f), bone.localPosition);
        // A mirror across x keeps a rotation's x and w and negates its y and z.
        Assert.Equal(new Quaternion(0.1f, -0.2f, -0.3f, 0.927362f), bone.localRotation);
        // The bounds centre moves from (0.5, 1, 0) to (-0.5, 1, 0). The size is not checked.
        Assert.Equal(new Vector3(-0.5f, 1f, 0f), renderer.localBounds.center);

        Mesh uploaded = Build.Mesh(4, 6);
        // UploadMeshData(true) makes the mesh unreadable, and ConvertClone must refuse a mesh it
        // cannot copy.
        uploaded.UploadMeshData(true);
        renderer.sharedMesh = uploaded;
        Assert.Throws<InvalidOperationException>(() => ZalriroV5CanonicalCoordinates.ConvertClone(clone, owned));
        Assert.Equal(new Vector3(-0.3f, 1f, 0.2f), bone.localPosition); // a refused clone is left as it was
        renderer.sharedMesh = source;
        // A second skinned renderer under the clone is also refused. The rotation stays as the
        // first conversion left it.
        Build.Child(clone, "Second").AddComponent<SkinnedMeshRenderer>().sharedMesh = source;
        Assert.Throws<InvalidOperationException>(() => ZalriroV5CanonicalCoordinates.ConvertClone(clone, owned));
        Assert.Equal(new Quaternion(0.1f, -0.2f, -0.3f, 0.927362f), bone.localRotation);
    }

    /// <summary>
    /// Used both to set up the shader and the native material and to check the copy.
    /// </summary>
    static readonly string[] Tints = { "_Color", "_SkinColor", "_ChestColor", "_LegsColor" };
    static readonly string[] Atlases = { "_MainTex", "_ChestTex", "_LegsTex" };

    static Shader PlayerShader(bool supported)
    {
        // Six texture properties, five colour properties and two float properties.
        var properties = Atlases.Concat(new[] { "_SkinBumpMap", "_DetailTex", "_EmissionMap" }).Select(p => (p, ShaderPropertyType.Texture))
            .Concat(Tints.Concat(new[] { "_EmissionColor" }).Select(p => (p, ShaderPropertyType.Color)))
            .Concat(new[] { ("_Glossiness", ShaderPropertyType.Float), ("_Metallic", ShaderPropertyType.Float) });
        // supported is passed straight to the Shader constructor. The last check in the material
        // test marks the only Custom/Player material unsupported.
        return new Shader("Custom/Player", supported, properties.ToArray());
    }

    [Fact]
    public void PlayerMaterialsAreBaseOnlyCopiesOfTheNativeMaterial()
    {
        var skin = new Texture2D(8, 8) { name = "Skin" };
        var native = new Material(PlayerShader(true)) { name = "PlayerMat" };
        // The native material is filled with the opposite of what the copy must hold: the skin
        // texture on every map, black tints, white emission with _EMISSION on, high gloss and full
        // metal. Each reset in the copy is therefore visible.
        for (int p = 0; p < native.shader.GetPropertyCount(); p++)
            if (native.shader.GetPropertyType(p) == ShaderPropertyType.Texture) native.SetTexture(native.shader.GetPropertyName(p), skin);
        foreach (string tint in Tints) native.SetColor(tint, Color.black);
        native.SetColor("_EmissionColor", Color.white);
        native.EnableKeyword("_EMISSION");
        native.SetFloat("_Glossiness", 0.8f);
        native.SetFloat("_Metallic", 1f);
        var body = new GameObject("body").AddComponent<SkinnedMeshRenderer>();
        // The native material is second in the list, so the lookup cannot simply take index 0.
        body.sharedMaterials = new[] { new Material(new Shader("Custom/Creature", true)), native };
        var sourceShader = new Shader("Standard", true, ("_MainTex", ShaderPropertyType.Texture), ("_Color", ShaderPropertyType.Color));
        var atlas = new Texture2D(16, 16) { name = "Atlas" };
        var source = new Material(sourceShader) { name = "Body" };
        source.SetTexture("_MainTex", atlas);
        var owned = new List<Object>();
        var lines = new List<string>();

        // There is one output material per source material, and each output is recorded in owned.
        Material m = V5NativeMaterials.CreatePlayerMaterials(body, new[] { source }, owned, lines.Add).Single();
        Assert.Equal(new Object[] { m }, owned);
        Assert.NotSame(native, m);
        Assert.Same(native.shader, m.shader);
        // The name is the source material's name followed by _NativePlayer_BaseOnly.
        Assert.Equal("Body_NativePlayer_BaseOnly", m.name);
        // Every atlas slot takes the source's _MainTex. The bump, detail and emission maps are
        // cleared, the tints become white, emission becomes black and is switched off, gloss
        // becomes 0.2 and metal 0.
        foreach (string p in Atlases) Assert.Same(atlas, m.GetTexture(p));
        foreach (string p in new[] { "_SkinBumpMap", "_DetailTex", "_EmissionMap" }) Assert.Null(m.GetTexture(p));
        foreach (string tint in Tints) Assert.Equal(Color.white, m.GetColor(tint));
        Assert.Equal(Color.black, m.GetColor("_EmissionColor"));
        Assert.False(m.IsKeywordEnabled("_EMISSION"));
        Assert.Equal(0.2f, m.GetFloat("_Glossiness"));
        Assert.Equal(0f, m.GetFloat("_Metallic"));
        // The native material itself is left unchanged.
        Assert.Same(skin, native.GetTexture("_MainTex"));

        var bare = new Material(sourceShader) { name = "Pants" };
        bare.SetColor("_Color", new Color(0.2f, 0.3f, 0.4f, 0.5f));
        // A source without a _MainTex is refused unless the last argument is true. The flat path
        // then uses Texture2D.whiteTexture, keeps the _Color rgb with alpha forced to 1, and logs
        // a line.
        Assert.Throws<InvalidOperationException>(() => V5NativeMaterials.CreatePlayerMaterials(body, new[] { bare }, owned, lines.Add));
        Material flat = V5NativeMaterials.CreatePlayerMaterials(body, new[] { bare }, owned, lines.Add, true).Single();
        Assert.Same(Texture2D.whiteTexture, flat.GetTexture("_MainTex"));
        Assert.Equal(new Color(0.2f, 0.3f, 0.4f, 1f), flat.GetColor("_Color"));
        Assert.Contains(lines, l => l.StartsWith("PROCEDURAL_PANTS_FLAT_COLOR_APPROXIMATION"));
        body.sharedMaterials = new[] { new Material(PlayerShader(false)), new Material(new Shader("Custom/Creature", true)) };
        // With the only Custom/Player material marked unsupported, creation throws.
        Assert.Throws<InvalidOperationException>(() => V5NativeMaterials.CreatePlayerMaterials(body, new[] { source }, owned, lines.Add));
    }

    [Fact]
    public void VisibilityGuardRefusesAMeshThatIsNotTheVerifiedOne()
    {
        // A vertex count other than ExpectedVertexCount throws ArgumentException, even with a mask
        // sized to the mesh.
        Assert.Throws<ArgumentException>(() => V5ImportedVisibilityGuard.Validate(Build.Mesh(15863, 3), new byte[15863]));
        Mesh other = Build.Mesh(V5ImportedVisibilityGuard.ExpectedVertexCount, 3);
        var bits = new byte[V5ImportedVisibilityGuard.ExpectedVertexCount];
        // With the right count and an all-zero mask, a mesh that is not the verified one throws
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => V5ImportedVisibilityGuard.Validate(other, bits));
        bits[100] = 8;
        // After one mask byte is set to 8, the exception becomes ArgumentException. The mask
        // values are therefore checked before the mesh identity.
        Assert.Throws<ArgumentException>(() => V5ImportedVisibilityGuard.Validate(other, bits));
    }
}
