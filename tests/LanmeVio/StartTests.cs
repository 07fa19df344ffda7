/*
 * Starts the plugin under three refusals: no host, a host with the standalone test plugin present,
 * and a host without it. Each start must leave one error line with the given reason and keep the
 * item and recipe counts. It must also add no appearance to the player and write no Debug output.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using LanmeVio;
using UnityEngine;
using Xunit;

public class ZalriroStartTests : HostTest
{
    [Theory]
    [InlineData(false, false, "Chaos Armor host AuthorMode unavailable")]
    [InlineData(true, true, "Standalone F8 Zalriro test must be disabled before author integration")]
    [InlineData(true, false, "Payload mismatch zalriro_v5_authorized_test_candidate")]
    public void StartsSafelyDisabledRegistersNothingAndStaysQuiet(bool host, bool standaloneTest, string reason)
    {
        ObjectDB db = ZalriroWorld.Create();
        if (host) Chainloader.StartPlugin(typeof(VlceJesterArmorHost));
        // A PluginInfo under that GUID makes the standalone test look loaded.
        if (standaloneTest) Chainloader.PluginInfos["com.evdabex.taylorv5test"] = new PluginInfo();
        GameObject plugin = Chainloader.StartPlugin(typeof(LanmeVio.Plugin));
        Player player = Build.Player(false);
        int items = db.m_items.Count, recipes = db.m_recipes.Count;

        PrefabManager.RaiseVanillaPrefabsAvailable();
        ItemManager.Instance.RegisterItems(db, true);
        ItemManager.Instance.RegisterItems(db, false);
        // Sixty frames give any deferred start work time to run.
        for (int frame = 0; frame < 60; frame++) StandIn.Engine.Step();
        UnityEngine.Object.Destroy(plugin);
        StandIn.Engine.EndOfFrame();

        string log = Log(ZalriroWorld.Logger);
        Assert.StartsWith("[Error  :" + ZalriroWorld.Logger + "] ZALRIRO_V5_TEST safely disabled; vanilla retained: System.InvalidOperationException: " + reason, log);
        // No later line starts with "[", so the log has exactly one entry.
        Assert.DoesNotContain("\n[", log);
        Assert.Equal(items, db.m_items.Count);
        Assert.Equal(recipes, db.m_recipes.Count);
        Assert.Null(player.GetComponent<ZalriroV5Appearance>());
        Assert.Empty(Debug.Lines);
    }
}
