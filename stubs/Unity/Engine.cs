// Stand-in for the Unity engine's global services (UnityEngine.CoreModule and modules): time, input and the
// graphics device as the host sets them, the log, JsonUtility (handing on to Newtonsoft.Json) and AssetBundle, which
// answers with what the host registered for a file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static partial class Time
    {
        public static float realtimeSinceStartup, time;
        public static int frameCount;
        internal static void Reset() { realtimeSinceStartup = 0f; time = 0f; frameCount = 0; }
    }

    public enum KeyCode { None = 0, Escape = 27, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public static partial class Input
    {
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        /// <summary>Host side: the key goes down in the coming frame.</summary>
        public static void PressKey(KeyCode key) { down.Add(key); }
        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }
        internal static void EndFrame() { down.Clear(); }
    }

    public static partial class SystemInfo { public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Vulkan; }
    public static partial class QualitySettings { public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear; }

    public static partial class Debug
    {
        /// <summary>Everything logged, in order; the host prints it.</summary>
        public static readonly List<string> Lines = new List<string>();
        static void Write(string level, object message) { string line = "[" + level + "] " + message; Lines.Add(line); Console.WriteLine(line); }
        public static void LogWarning(object message) { Write("Warning", message); }
        public static void LogError(object message) { Write("Error", message); }
        public static void LogException(Exception exception) { Write("Exception", exception); }
    }

    public static partial class JsonUtility
    {
        public static T FromJson<T>(string json)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json, new Newtonsoft.Json.JsonSerializerSettings { MissingMemberHandling = Newtonsoft.Json.MissingMemberHandling.Ignore });
        }
    }

    public partial class AssetBundle : Object
    {
        static readonly Dictionary<string, Dictionary<string, Object>> files = new Dictionary<string, Dictionary<string, Object>>();
        Dictionary<string, Object> assets;
        /// <summary>Host side: what a bundle file holds, by asset path.</summary>
        public static void Register(string path, IDictionary<string, Object> content)
        {
            files[Path.GetFullPath(path)] = content.ToDictionary(p => p.Key.ToLowerInvariant(), p => p.Value);
        }
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path) || !files.TryGetValue(Path.GetFullPath(path), out var content)) { Debug.LogError("Unable to read header from archive file: " + path); return null; }
            return new AssetBundle { assets = content, name = Path.GetFileName(path) };
        }
        public string[] GetAllAssetNames() { return assets.Keys.ToArray(); }
        /// <summary>By full asset path, or by the asset's file name without extension.</summary>
        public T LoadAsset<T>(string assetName) where T : Object
        {
            string key = assetName.ToLowerInvariant();
            foreach (var pair in assets)
                if ((pair.Key == key || Path.GetFileNameWithoutExtension(pair.Key) == key) && pair.Value is T found) return found;
            return null;
        }
        public void Unload(bool unloadAllLoadedObjects) { assets = new Dictionary<string, Object>(); destroyed = true; }
    }
}

namespace Unity.Mathematics
{
    public partial struct float3
    {
        public float x, y, z;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static implicit operator float3(UnityEngine.Vector3 v) { return new float3(v.x, v.y, v.z); }
    }
    public partial struct float4
    {
        public float x, y, z, w;
        public float4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }
    public partial struct quaternion
    {
        public float4 value;
        public quaternion(float x, float y, float z, float w) { value = new float4(x, y, z, w); }
        public static implicit operator quaternion(UnityEngine.Quaternion q) { return new quaternion(q.x, q.y, q.z, q.w); }
    }
}

namespace UnityEngine
{
    /// <summary>Named by a using alias only; no member is called.</summary>
    public static partial class Random { }
}
