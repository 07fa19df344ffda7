// Stand-in for Jotunn's AssetUtils (Jotunn.dll, Jotunn.Utils) and the Jotunn.Extensions namespace, which the
// plug-ins import but use nothing from.
using System.IO;
using UnityEngine;

namespace Jotunn.Utils
{
    public static class AssetUtils
    {
        /// <summary>The bundle at that path through AssetBundle.LoadFromFile; null when there is no such file.</summary>
        public static AssetBundle LoadAssetBundle(string bundlePath)
        {
            if (!File.Exists(bundlePath)) return null;
            return AssetBundle.LoadFromFile(bundlePath);
        }
    }
}

namespace Jotunn.Extensions
{
    /// <summary>Holds the namespace open; a namespace with no type in it does not exist for a using directive.</summary>
    internal static class NamespaceMarker
    {
    }
}
