/*
 * Checks the ObtaTec grip: GripProfile validation and ZalriroBridge.Initialize against an
 * AssetContract, JesterGripMath bounds, JesterVisualLease apply and restore, and the bridge
 * postfixes on ZalriroV5GripAdapter. Profile is public because GripAdapterTests builds its bridge
 * from it. The last test installs the postfixes itself. It unpatches and shuts the bridge down in
 * finally, since Harmony patches and the bridge are both static.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using LanmeVio;
using ObtaTec;
using UnityEngine;
using Xunit;

public class GripTests : HostTest
{
    /// <summary>
    /// This is the x of both shaft origins in Profile; hand points at this x lie on the shaft.
    /// </summary>
    const float X = -0.004408273f;

    public static GripProfile Profile(AssetContract contract)
    {
        // Hashes and counts come from the contract, so the profile matches it until a test edits a
        // field.
        return new GripProfile
        {
            itemId = "ObtaTec", visualPrefab = "JesterBattleaxeVisual", sourceSha256 = contract.sourceSha256,
            meshVertexSha256 = contract.meshVertexSha256, meshTriangleSha256 = contract.meshTriangleSha256, vertexCount = contract.vertices, triangleCount = contract.triangles,
            shaftOrigin = new[] { X, 0f, 0.02f }, shaftAxis = new[] { 0f, 0f, 1f }, nativeShaftOrigin = new[] { X, 0f, 0f }, nativeShaftAxis = new[] { 0f, 0f, 1f },
            shaftMin = -0.15f, shaftMax = 0.9f, nativeShaftMin = -0.153907f, nativeShaftMax = 0.8115f, maxTiltDegrees = 15f, maxPrimaryDisplacementMetres = 0.4f
        };
    }

    [Fact]
    public void ProfileAndBridgeRefuseWhatDoesNotMatch()
    {
        AssetContract contract = Build.Contract(Build.WeaponMesh(), Build.AuraMesh());
        GripProfile profile = Profile(contract);
        profile.Validate();
        // Each edit below breaks one rule: an origin off X, a tilt over 15, a two-component axis,
        // and a NaN bound.
        profile.shaftOrigin[0] = 0.01f;
        Assert.Throws<InvalidOperationException>(() => profile.Validate());
        profile = Profile(contract); profile.maxTiltDegrees = 16f;
        Assert.Throws<InvalidOperationException>(() => profile.Validate());
        profile = Profile(contract); profile.shaftAxis = new[] { 0f, 1f };
        Assert.Throws<InvalidOperationException>(() => profile.Validate());
        profile = Profile(contract); profile.nativeShaftMax = float.NaN;
        Assert.Throws<InvalidOperationException>(() => profile.Validate());

        // A hash or count that differs from the contract stops Initialize.
        profile = Profile(contract); profile.meshVertexSha256 = new string('B', 64);
        Assert.Throws<InvalidOperationException>(() => ZalriroBridge.Initialize(contract, profile));
        profile = Profile(contract); profile.triangleCount = 1;
        Assert.Throws<InvalidOperationException>(() => ZalriroBridge.Initialize(contract, profile));
    }

    [Fact]
    public void GripMathWeighsTheShaftAndKeepsItsBounds()
    {
        GripProfile profile = Profile(Build.Contract(Build.WeaponMesh(), Build.AuraMesh()));
        Matrix4x4 item = Matrix4x4.TRS(new Vector3(3f, 1f, 2f), Quaternion.identity, Vector3.one);
        Vector3 right = new Vector3(X, 0f, 0.1f), onShaft = new Vector3(X, 0f, 0.4f);

        // 0.05 across over 0.3 along gives atan(0.05 / 0.3) ≈ 9.46 degrees of tilt, with weight 1
        // and a rotation of that angle.
        Quaternion full = JesterGripMath.Calculate(profile, item, right, right, onShaft, right + new Vector3(0.05f, 0f, 0.3f), out float weight, out float tilt);
        Assert.Equal(1f, weight);
        Assert.Equal(9.46f, tilt, 1);
        Assert.Equal(tilt, Quaternion.Angle(Quaternion.identity, full), 2);

        // A third point off the shaft at x = 0.1 gives weight 0 and identity.
        Assert.Equal(Quaternion.identity, JesterGripMath.Calculate(profile, item, right, right, new Vector3(0.1f, 0f, 0.4f), right + new Vector3(0.05f, 0f, 0.3f), out weight, out tilt));
        Assert.Equal(0f, weight);

        // A 0.5 m gap between the two right-hand points is refused.
        Assert.Throws<InvalidOperationException>(() => JesterGripMath.Calculate(profile, item, right, right + new Vector3(0.5f, 0f, 0f), onShaft, onShaft, out weight, out tilt));
        Assert.Throws<InvalidOperationException>(() => JesterGripMath.Calculate(profile, item, right, right, onShaft + new Vector3(0.03f, 0f, 0f), right + new Vector3(0.02f, 0f, 0f), out weight, out tilt));
        // 0.2 across over 0.3 along is about 33.7 degrees, past the maxTiltDegrees of 15.
        Assert.Throws<InvalidOperationException>(() => JesterGripMath.Calculate(profile, item, right, right, onShaft, right + new Vector3(0.2f, 0f, 0.3f), out weight, out tilt));
    }

    [Fact]
    public void LeaseAppliesAndRestoresTheOriginalState()
    {
        Mesh weapon = Build.WeaponMesh();
        AssetContract contract = Build.Contract(weapon, Build.AuraMesh());
        GameObject attach = Build.Attach(null, weapon);
        MeshRenderer original = attach.transform.Find("default").GetComponent<MeshRenderer>();
        // The original is disabled before the lease, so the test can tell restoring the prior
        // state apart from turning the renderer on.
        original.enabled = false;
        Transform flare = attach.transform.Find("flare");
        Vector3 flarePosition = flare.localPosition;

        var lease = new JesterVisualLease(attach, contract);
        Assert.False(lease.Visual.activeSelf);
        Quaternion delta = Quaternion.AngleAxis(10f, Vector3.up);
        lease.Apply(Vector3.zero, Vector3.zero, new Vector3(0f, 0.1f, 0f), delta);
        // Applying twice with the same values must give the same result as once, so Apply doesn't
        // build on its last call.
        lease.Apply(Vector3.zero, Vector3.zero, new Vector3(0f, 0.1f, 0f), delta);
        Assert.True(lease.Visual.activeSelf);
        // The flare ends at delta times its old local position plus the 0.1 offset.
        Assert.Equal(delta * flarePosition + new Vector3(0f, 0.1f, 0f), flare.position);
        lease.Restore();
        // Restore leaves the original as it found it, still disabled.
        Assert.False(original.enabled);
        Assert.False(lease.Visual.activeSelf);
        Assert.Equal(flarePosition, flare.localPosition);
        lease.Clear();
        StandIn.Engine.EndOfFrame();
        // Clear destroys the visual; after EndOfFrame, Unity's overloaded == reports it as null.
        Assert.True(lease.Visual == null);

        // A mesh with other vertex and triangle counts makes the lease refuse the attachment.
        attach.transform.Find("default").GetComponent<MeshFilter>().sharedMesh = Build.Mesh(10906, 7840 * 3, 1f);
        Assert.Throws<InvalidOperationException>(() => new JesterVisualLease(attach, contract));
    }

    [Fact]
    public void BridgeKeepsOneFittedVisualOnTheZalriroHandsAndTheAuraFollowsIt()
    {
        Mesh weapon = Build.WeaponMesh();
        AssetContract contract = Build.Contract(weapon, Build.AuraMesh());
        ZalriroBridge.Initialize(contract, Profile(contract));
        // Behind TryPatch's companion check: its adapter fields and three postfixes, joined as it joins them.
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;
        // Each of these bridge statics is set to the FieldInfo of the adapter field with the same
        // name, so the postfixes can read the adapter's private state.
        foreach (string field in new[] { "player", "equipment", "native", "fitted" })
            typeof(ZalriroBridge).GetField(field, Flags).SetValue(null, typeof(ZalriroV5GripAdapter).GetField(field, Flags));
        var harmony = new Harmony("tests.chaos-grip");
        // AfterTick, AfterRestore and AfterClear become postfixes of the adapter methods with the
        // matching names.
        foreach (string name in new[] { "Tick", "Restore", "Clear" })
            harmony.Patch(typeof(ZalriroV5GripAdapter).GetMethod(name), postfix: new HarmonyMethod(typeof(ZalriroBridge).GetMethod("After" + name)));
        try
        {
            Player player = Build.Player(true);
            Transform[] native = Build.Skeleton(player.transform);
            Transform[] fitted = Build.Skeleton(Build.Child(player.gameObject, "Fitted").transform);
            GameObject attach = Build.Attach(native.First(b => b.name == "RightHand").gameObject, weapon);
            MeshRenderer original = attach.transform.Find("default").GetComponent<MeshRenderer>();
            var aura = original.gameObject.AddComponent<JesterAuraFollower>();
            aura.AuraTemplate = Build.Aura(Build.AuraMesh());
            player.GetComponent<VisEquipment>().SetRightItemInstance(attach);
            player.SetRightItem(new ItemDrop.ItemData { m_dropPrefab = new GameObject("ObtaTec") });
            // shift is how far the fitted hands sit from the native ones.
            Vector3 origin = attach.transform.position, shift = new Vector3(0f, 0.05f, 0.02f);
            void Tips(Transform[] bones, string side, Vector3 at)
            {
                foreach (string tip in new[] { "Thumb2", "Index2", "Middle2", "Ring2", "Pinky2" }) bones.First(b => b.name == side + "Hand" + tip).position = origin + at;
            }
            // The native left hand is off the shaft at x = 0.1. The fitted right hand is on the
            // shaft and the fitted left hand is 0.05 across, and both are moved by shift.
            Tips(native, "Right", new Vector3(X, 0f, 0.1f)); Tips(native, "Left", new Vector3(0.1f, 0f, 0.4f));
            Tips(fitted, "Right", new Vector3(X, 0f, 0.1f) + shift); Tips(fitted, "Left", new Vector3(X + 0.05f, 0f, 0.4f) + shift);
            // null is passed for the log callback.
            var adapter = new ZalriroV5GripAdapter(player, player.GetComponent<VisEquipment>(), native, fitted, null);
            Transform[] Visuals() { return attach.GetComponentsInChildren<Transform>(true).Where(t => t.name == "ObtaTec_FittedVisual").ToArray(); }

            adapter.Tick(); StandIn.Engine.Step();
            // The first tick and step create one fitted visual under the attachment.
            Transform visual = Assert.Single(Visuals());
            for (int i = 0; i < 3; i++)
            {
                adapter.Tick(); StandIn.Engine.Step();
                Assert.Same(visual, Assert.Single(Visuals()));
                Assert.True(visual.gameObject.activeSelf && !original.enabled);
                // The visual carries the fitted hands' offset from the original.
                Assert.True(visual.position == original.transform.position + shift);
                Assert.Same(visual, aura.FollowedTarget);
            }
            // Moving the fitted right hand by shift again puts the visual two shifts away, and the
            // aura's effect moves with it.
            fitted.First(b => b.name == "RightHand").position += shift;
            adapter.Tick(); StandIn.Engine.Step();
            Assert.True(visual.position == original.transform.position + shift * 2f);
            Assert.Equal(visual.position, aura.OwnedEffect.transform.position);

            // A non-ObtaTec item makes the adapter re-enable the original and remove the visual.
            player.SetRightItem(new ItemDrop.ItemData { m_dropPrefab = new GameObject("Battleaxe") });
            adapter.Tick(); StandIn.Engine.Step();
            Assert.True(original.enabled);
            Assert.Empty(Visuals());
        }
        finally
        {
            // Unpatching and shutting down here means later tests start without these patches and
            // with the bridge shut down.
            harmony.UnpatchSelf();
            ZalriroBridge.Shutdown();
        }
    }
}
