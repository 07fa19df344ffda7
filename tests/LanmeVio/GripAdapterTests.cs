/*
 * Exercises the Zalriro grip path in three parts: ZalriroCrystalGripMath on a turned and moved
 * item, ZalriroV5GripAdapter against the equipped right-hand item, and ZalriroBridge.TryPatch
 * against the ObtaTec host. The adapter test drives the adapter only through Tick and engine
 * steps. It then reads back renderer state, child transforms and the lines passed to its log
 * callback. ZalriroBridge keeps static state, so the bridge test destroys its host and ends the
 * frame in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LanmeVio;
using ObtaTec;
using UnityEngine;
using Xunit;

public class GripAdapterTests : HostTest
{
    /// <summary>
    /// Points placed at x = X in the item's frame lie on the shaft axis, and every hand point below
    /// starts from it.
    /// </summary>
    const float X = ZalriroCrystalGripMath.ShaftAxisX;

    [Fact]
    public void CrystalGripMathWeighsTheShaftAndKeepsItsBounds()
    {
        // A turned, moved item: hands are given in world directions, the math works in the item's frame.
        Quaternion turn = Quaternion.Euler(0f, 90f, 0f);
        Matrix4x4 item = Matrix4x4.TRS(new Vector3(3f, 1f, 2f), turn, Vector3.one);
        Vector3 right = turn * new Vector3(X, 0f, 0.1f), onShaft = turn * new Vector3(X, 0f, 0.4f);
        // The fourth point sits 0.05 across and 0.3 along the shaft from the first, so it leans
        // atan(0.05 / 0.3) ≈ 9.46 degrees, the tilt asserted below.
        Vector3 span = turn * new Vector3(0.05f, 0f, 0.3f);

        Quaternion full = ZalriroCrystalGripMath.Calculate(item, right, right, onShaft, right + span, out float weight, out float tilt);
        Assert.Equal(1f, weight);
        Assert.Equal(9.46f, tilt, 1);
        // The returned rotation turns by exactly the reported tilt.
        Assert.Equal(tilt, Quaternion.Angle(Quaternion.identity, full), 2);

        // Moving the third point off the axis to x = 0.1 drops the weight to 0 and the result to
        // identity instead of throwing.
        Assert.Equal(Quaternion.identity, ZalriroCrystalGripMath.Calculate(item, right, right, turn * new Vector3(0.1f, 0f, 0.4f), right + span, out weight, out tilt));
        Assert.Equal(0f, weight);

        var noSpan = Assert.Throws<InvalidOperationException>(() => ZalriroCrystalGripMath.Calculate(item, right, right,
            onShaft + turn * new Vector3(0.03f, 0f, 0f), right + turn * new Vector3(0.02f, 0f, 0f), out weight, out tilt));
        Assert.Contains("span cannot fit", noSpan.Message);
        // A span 0.2 across by 0.3 along leans atan(0.2 / 0.3) ≈ 33.7 degrees, past the 15 degree
        // bound named in the message.
        var steep = Assert.Throws<InvalidOperationException>(() => ZalriroCrystalGripMath.Calculate(item, right, right,
            onShaft, right + turn * new Vector3(0.2f, 0f, 0.3f), out weight, out tilt));
        Assert.Contains("15 degree", steep.Message);
    }

    [Fact]
    public void AdapterLeavesOtherItemsAloneAndLogsARefusedCrystalOnce()
    {
        Player player = Build.Player(true);
        var equipment = player.GetComponent<VisEquipment>();
        Transform[] native = Build.Skeleton(player.transform);
        Transform[] fitted = Build.Skeleton(Build.Child(player.gameObject, "Fitted").transform);
        GameObject attach = Build.Attach(native.First(b => b.name == "RightHand").gameObject, Build.Mesh(1110, 1110 * 3));
        equipment.SetRightItemInstance(attach);
        MeshRenderer original = attach.transform.Find("default").GetComponent<MeshRenderer>();
        string[] effects = { "UpgraderGlow", "equiped", "Point Light", "flare" };
        // These local positions are taken before any tick, so Untouched can prove that no effect
        // child was moved.
        Vector3[] poses = effects.Select(n => attach.transform.Find(n).localPosition).ToArray();
        var lines = new List<string>();
        var adapter = new ZalriroV5GripAdapter(player, equipment, native, fitted, lines.Add);

        // The three checks together show the item is as built: the renderer is on, no grip visual
        // child exists, and the effects are in place.
        void Untouched()
        {
            Assert.True(original.enabled);
            Assert.Null(original.transform.Find("NH_Zalriro_Crystal_Visual_Grip"));
            Assert.Equal(poses, effects.Select(n => attach.transform.Find(n).localPosition));
        }

        // A name without the Crystal: two ticks change nothing and log nothing.
        player.SetRightItem(new ItemDrop.ItemData { m_dropPrefab = new GameObject("Battleaxe") });
        adapter.Tick(); adapter.Tick();
        Untouched();
        Assert.Empty(lines);

        // The stand-in mesh has the Crystal's vertex count but not its verified vertices.
        player.SetRightItem(new ItemDrop.ItemData { m_dropPrefab = new GameObject("BattleaxeCrystal") });
        for (int i = 0; i < 3; i++) { adapter.Tick(); StandIn.Engine.Step(); }
        Untouched();
        // Single proves the refusal is logged once over three ticks, not on every tick.
        Assert.Equal("ZALRIRO_V5_GRIP_UNAVAILABLE originalWeaponRetained=True error=Crystal source vertex contract changed", Assert.Single(lines));
    }

    [Fact]
    public void BridgeRefusesTheUnverifiedCompanionAndPatchesNothing()
    {
        var host = new GameObject("ObtaTec");
        host.AddComponent<ObtaTec.Plugin>();
        try
        {
            AssetContract contract = Build.Contract(Build.WeaponMesh(), Build.AuraMesh());
            ZalriroBridge.Initialize(contract, GripTests.Profile(contract));

            // The refusal (only reached once the companion assembly is found) holds: a second attempt stays silent.
            ZalriroBridge.TryPatch();
            ZalriroBridge.TryPatch();

            // Only lines carrying the refusal tag are kept, so other output under that log source
            // doesn't count.
            string[] refusals = Log("Chaos Battleaxe").Split('\n').Where(l => l.Contains("CHAOS_ZALRIRO_FIT_UNAVAILABLE")).ToArray();
            Assert.Contains("hash/version contract differs", Assert.Single(refusals));
            // After the refusal, no patch is left under the bridge's Harmony id.
            Assert.False(Harmony.HasAnyPatches("com.torvedorheroes.chaosbattleaxe.optional-zalriro"));
        }
        finally
        {
            UnityEngine.Object.Destroy(host);
            // Object.Destroy is deferred until the end of the frame, so this removes the host
            // before the next test.
            StandIn.Engine.EndOfFrame();
        }
    }
}
