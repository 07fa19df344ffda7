// The start: does BepInEx's part and no more. It starts the Chaos Armor host plug-in stand-in, loads the plug-in DLLs
// from the plug-in folder, starts each [BepInPlugin] class on its own GameObject (of two with one GUID only the newer,
// as BepInEx does), raises Jotunn's vanilla-prefabs and items-registered events, steps frames, destroys the plug-ins
// and prints their log.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        string folder = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "plugins");
        var started = new System.Collections.Generic.List<GameObject>();
        new GameObject("_GameMain").AddComponent<ObjectDB>();
        started.Add(Chainloader.StartPlugin(typeof(VlceJesterArmorHost)));
        var plugins = Directory.GetFiles(folder, "*.dll").Select(Assembly.LoadFrom)
            .SelectMany(a => a.GetTypes())
            .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
            .GroupBy(t => t.GetCustomAttribute<BepInPlugin>().GUID)
            .Select(g => g.OrderByDescending(t => t.GetCustomAttribute<BepInPlugin>().Version).First());
        foreach (Type plugin in plugins) started.Add(Chainloader.StartPlugin(plugin));
        PrefabManager.RaiseVanillaPrefabsAvailable();
        ItemManager.Instance.RegisterItems(ObjectDB.instance, true);
        ItemManager.Instance.RegisterItems(ObjectDB.instance, false);
        for (int frame = 0; frame < 180; frame++) StandIn.Engine.Step();
        foreach (GameObject plugin in started) UnityEngine.Object.Destroy(plugin);
        StandIn.Engine.EndOfFrame();
        Console.WriteLine("Started " + string.Join(", ", Chainloader.PluginInfos.Values.Select(p => p.Metadata.GUID + " " + p.Metadata.Version)));
        return 0;
    }
}
