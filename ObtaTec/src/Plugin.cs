/*
 * Loads and verifies the asset bundle at startup and hands its art, icon, aura and contract to
 * JesterItem. Awake reads the contract JSON next to the assembly, checks the bundle file hash and
 * its exact asset path set, and checks the visual prefab's shape before initializing; any failure
 * is logged and ready stays false. The grip profile and ZalriroBridge setup sit in their own try,
 * so their failure keeps the item. Once ready, Update calls ZalriroBridge.TryPatch at most once
 * per real second, and OnDestroy shuts both down and unloads the bundle.
 */
using BepInEx;
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ObtaTec
{
    [BepInPlugin(Guid, "Chaos Battleaxe", Version)]
    [BepInDependency("com.jotunn.jotunn", "2.30.2")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.solnedex.chaosbattleaxe";
        public const string Version = "0.2.1";
        /// <summary>
        /// Used by the static logging helpers, which write nothing while it is null.
        /// </summary>
        internal static Plugin Instance;
        private AssetBundle bundle;
        /// <summary>
        /// Real-time second at which Update may call TryPatch again.
        /// </summary>
        private float next;
        /// <summary>
        /// True only after JesterItem.Initialize returned; OnDestroy clears it.
        /// </summary>
        private bool ready;

        private void Awake()
        {
            Instance = this;
            try
            {
                string folder = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
                string bundlePath = Path.Combine(folder, "obtatec");
                AssetContract expected = JsonUtility.FromJson<AssetContract>(File.ReadAllText(Path.Combine(folder, "Build_Contract.json")));
                expected.Validate();
                // The hash is compared before loading, so a differing file is never opened as a
                // bundle.
                if (AssetContract.FileHash(bundlePath) != expected.bundleSha256) throw new InvalidOperationException("Jester bundle hash differs");
                bundle = AssetBundle.LoadFromFile(bundlePath);
                // Both lists are sorted ordinally before comparing, so order does not matter but
                // any extra or missing asset path fails.
                if (bundle == null || !bundle.GetAllAssetNames().OrderBy(n => n, StringComparer.Ordinal).SequenceEqual(new[] { expected.visualAssetPath, expected.iconAssetPath, expected.auraAssetPath }.OrderBy(n => n, StringComparer.Ordinal))) throw new InvalidOperationException("Exact Jester visual, aura and icon asset paths required");
                GameObject loaded = bundle.LoadAsset<GameObject>(expected.visualAssetPath);
                Sprite icon = bundle.LoadAsset<Sprite>(expected.iconAssetPath);
                if (icon == null || icon.name != "JesterBattleaxeIcon") throw new InvalidOperationException("Exact Jester icon Sprite identity required");
                // The visual must be one rigid mesh with no colliders, rigidbodies, animators,
                // skinned renderers or ItemDrop, at identity local position, rotation and scale;
                // JesterItem copies only its mesh and materials.
                if (loaded == null || loaded.name != "JesterBattleaxeVisual"
                    || loaded.GetComponentsInChildren<MeshRenderer>(true).Length != 1 || loaded.GetComponent<MeshRenderer>() == null || loaded.GetComponent<MeshFilter>() == null
                    || loaded.GetComponentsInChildren<Collider>(true).Length != 0 || loaded.GetComponentsInChildren<Rigidbody>(true).Length != 0
                    || loaded.GetComponentsInChildren<Animator>(true).Length != 0 || loaded.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length != 0
                    || loaded.GetComponent<ItemDrop>() != null || loaded.transform.localPosition != Vector3.zero || loaded.transform.localRotation != Quaternion.identity
                    || loaded.transform.localScale != Vector3.one) throw new InvalidOperationException("Exact art-only rigid Jester prefab contract failed");
                expected.RequireMesh(loaded.GetComponent<MeshFilter>().sharedMesh);
                GameObject auraTemplate = bundle.LoadAsset<GameObject>(expected.auraAssetPath);
                expected.RequireAura(auraTemplate);
                JesterItem.Initialize(loaded, icon, expected, auraTemplate);
                // Set before the bridge setup so a bridge failure still leaves Update running.
                ready = true;
                try
                {
                    GripProfile grip = JsonUtility.FromJson<GripProfile>(File.ReadAllText(Path.Combine(folder, "Grip_Profile.json")));
                    ZalriroBridge.Initialize(expected, grip);
                } catch (Exception zalriroError) { Failure("CHAOS_ZALRIRO_FIT_UNAVAILABLE normalPlayerCustomVisualPreserved=True", zalriroError); }
                Info("CHAOS_ASSET ready=True version=" + Version + " independentItem=" + JesterItem.ItemId + " bundleSHA256=" + expected.bundleSha256 + " vanillaBattleaxeAndCrystalUnchanged=True registrationAndLiveAcceptance=PENDING");
            }
            catch (Exception ex) { Failure("CHAOS_ADDON_SAFELY_UNAVAILABLE vanillaItemsAndZalriroUnchanged=True", ex); }
        }

        private void Update()
        {
            if (!ready || Time.realtimeSinceStartup < next) return;
            // Real time, so the one-second throttle ignores game time scale.
            next = Time.realtimeSinceStartup + 1f;
            ZalriroBridge.TryPatch();
        }

        private void OnDestroy()
        {
            ready = false;
            ZalriroBridge.Shutdown();
            JesterItem.Shutdown();
            // Unload(false) releases the bundle but keeps already loaded assets, such as the mesh
            // on the clones, alive.
            if (bundle) bundle.Unload(false);
            Instance = null;
        }

        internal static void Info(string message)
        {
            if (Instance) Instance.Logger.LogInfo(message);
        }

        /// <summary>
        /// Concatenating the exception writes its full ToString text, stack trace included.
        /// </summary>
        internal static void Failure(string stage, Exception error)
        {
            if (Instance) Instance.Logger.LogWarning(stage + " reason=" + error);
        }
    }
}
