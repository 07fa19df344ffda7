// Stand-in for BepInEx 5 (BepInEx.dll): BaseUnityPlugin with its Logger and Config, the BepInPlugin and
// BepInDependency attributes, Chainloader.PluginInfos and PluginInfo. Loading and starting plug-ins is the host's
// part: it fills Chainloader.PluginInfos (PluginInfo's setters are public for it) and adds each plug-in class to a
// GameObject.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Logger (named by the plug-in's BepInPlugin name) and Config are made with the plug-in.</summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata != null ? metadata.Name : GetType().Name);
            Config = new ConfigFile();
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }

        /// <summary>A hard dependency on at least that version.</summary>
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID)
        {
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>The started plug-ins by GUID; the host fills it.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Host side: lists the plug-in's PluginInfo, then starts the plug-in on its own GameObject.</summary>
        public static GameObject StartPlugin(Type type)
        {
            BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
            var info = new PluginInfo { Metadata = metadata };
            PluginInfos[metadata.GUID] = info;
            var owner = new GameObject(metadata.Name);
            info.Instance = (BaseUnityPlugin)owner.AddComponent(type);
            return owner;
        }
    }
}
