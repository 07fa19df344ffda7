// Stand-in for the Unity engine's rendering, animation, physics and particle components (UnityEngine.CoreModule and
// modules): renderers over materials and property blocks, materials over a shader's property list, textures, sprites,
// particle systems and trails that keep their play state, lights, colliders, rigidbodies and animators. Nothing draws.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Imitates Unity's rendering components as plain data holders. A material looks its properties
    /// up in its shader's declared list, and renderers copy material arrays and property blocks in
    /// and out. Particle systems only flip a playing flag on themselves and their children.
    /// </summary>
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum TextureDimension { Unknown = -1, None, Any, Tex2D, Tex3D, Cube, Tex2DArray, CubeArray }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21, Metal = 16 }
}

namespace UnityEngine
{
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public partial class Shader : Object
    {
        readonly List<(string name, ShaderPropertyType type)> properties = new List<(string, ShaderPropertyType)>();
        public bool isSupported { get; private set; }
        /// <summary>
        /// Every shader here has render queue 2000, since nothing sets it; in Unity the queue comes
        /// from the shader's Queue tag.
        /// </summary>
        public int renderQueue { get; private set; } = 2000;
        /// <summary>Host side: a compiled shader with its property list.</summary>
        public Shader(string name, bool supported, params (string name, ShaderPropertyType type)[] declared)
        {
            this.name = name; isSupported = supported; properties.AddRange(declared);
        }
        public int GetPropertyCount() { return properties.Count; }
        public string GetPropertyName(int index) { return properties[index].name; }
        public ShaderPropertyType GetPropertyType(int index) { return properties[index].type; }
        /// <summary>
        /// Any texture property reports Tex2D here, while Unity gives the declared dimension, such
        /// as Cube or Tex3D.
        /// </summary>
        public TextureDimension GetPropertyTextureDimension(int index) { return properties[index].type == ShaderPropertyType.Texture ? TextureDimension.Tex2D : TextureDimension.None; }
        public int FindPropertyIndex(string property) { return properties.FindIndex(p => p.name == property); }
    }

    public partial class Material : Object
    {
        Dictionary<string, object> values = new Dictionary<string, object>();
        HashSet<string> keywords = new HashSet<string>();
        public Shader shader;
        int queue = -1;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; queue = source.queue;
            values = new Dictionary<string, object>(source.values); keywords = new HashSet<string>(source.keywords);
        }
        internal override Object CloneAsset() { return new Material(this); }
        public int renderQueue { get { return queue >= 0 || !shader ? queue : shader.renderQueue; } set { queue = value; } }
        public bool HasProperty(string property) { return shader && shader.FindPropertyIndex(property) >= 0; }
        T Get<T>(string key, T fallback) { return values.TryGetValue(key, out object v) ? (T)v : fallback; }
        public void SetTexture(string property, Texture texture) { values[property] = texture; }
        public Texture GetTexture(string property) { Texture t = Get<Texture>(property, null); return t ? t : null; }
        public void SetColor(string property, Color color) { values[property] = color; }
        public Color GetColor(string property) { return Get(property, new Color(0, 0, 0, 0)); }
        public void SetFloat(string property, float value) { values[property] = value; }
        public float GetFloat(string property) { return Get(property, 0f); }
        public void SetTextureScale(string property, Vector2 scale) { values[property + "_ST.scale"] = scale; }
        public Vector2 GetTextureScale(string property) { return Get(property + "_ST.scale", Vector2.one); }
        public void SetTextureOffset(string property, Vector2 offset) { values[property + "_ST.offset"] = offset; }
        public Vector2 GetTextureOffset(string property) { return Get(property + "_ST.offset", Vector2.zero); }
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) { return keywords.Contains(keyword); }
    }

    public sealed partial class MaterialPropertyBlock
    {
        internal Dictionary<string, object> values = new Dictionary<string, object>();
        public void SetColor(string property, Color color) { values[property] = color; }
    }

    public partial class Texture : Object { public int width, height; }
    public partial class Texture2D : Texture
    {
        static Texture2D white;
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public static Texture2D whiteTexture { get { if (!white) white = new Texture2D(4, 4) { name = "UnityWhite" }; return white; } }
    }
    public sealed partial class Sprite : Object
    {
        /// <summary>Host side: a sprite asset of that name.</summary>
        public Sprite(string name) { this.name = name; }
    }

    public partial class Renderer : Component
    {
        Material[] materials0 = new Material[0];
        Dictionary<string, object> block = new Dictionary<string, object>();
        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
        public Material[] sharedMaterials { get { return (Material[])materials0.Clone(); } set { materials0 = (Material[])value.Clone(); } }
        public Material sharedMaterial { get { return materials0.Length > 0 ? materials0[0] : null; } set { if (materials0.Length == 0) materials0 = new Material[1]; materials0[0] = value; } }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { block = properties == null ? new Dictionary<string, object>() : new Dictionary<string, object>(properties.values); }
        public void GetPropertyBlock(MaterialPropertyBlock properties) { properties.values = new Dictionary<string, object>(block); }
    }
    public partial class MeshRenderer : Renderer { }
    public partial class MeshFilter : Component { public Mesh sharedMesh; }
    public partial class SkinnedMeshRenderer : Renderer
    {
        Transform[] boneList = new Transform[0];
        float[] blendWeights = new float[0];
        public Mesh sharedMesh;
        public Transform rootBone;
        public SkinQuality quality;
        public bool updateWhenOffscreen;
        public Bounds localBounds;
        public Transform[] bones { get { return (Transform[])boneList.Clone(); } set { boneList = (Transform[])value.Clone(); } }
        public void SetBlendShapeWeight(int index, float value)
        {
            if (!sharedMesh || index < 0 || index >= sharedMesh.blendShapeCount) throw new ArgumentOutOfRangeException(nameof(index));
            if (blendWeights.Length < sharedMesh.blendShapeCount) Array.Resize(ref blendWeights, sharedMesh.blendShapeCount);
            blendWeights[index] = value;
        }
        public float GetBlendShapeWeight(int index) { return index < blendWeights.Length ? blendWeights[index] : 0f; }
    }
    public partial class TrailRenderer : Renderer
    {
        public float time = 5f;
        public bool emitting = true;
        public void Clear() { }
    }

    public sealed partial class ParticleSystem : Component
    {
        int maxParticles0 = 1000; float rate = 10f; bool emissionEnabled = true, playing = true;
        public void Play(bool withChildren = true) { foreach (ParticleSystem p in Systems(withChildren)) p.playing = true; }
        /// <summary>
        /// The stop behavior is ignored, so both choices only clear the playing flag, whereas
        /// Unity's StopEmittingAndClear also removes the live particles.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior behavior = ParticleSystemStopBehavior.StopEmitting) { foreach (ParticleSystem p in Systems(withChildren)) p.playing = false; }
        IEnumerable<ParticleSystem> Systems(bool withChildren) { return withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this }; }
        public MainModule main { get { return new MainModule(this); } }
        public EmissionModule emission { get { return new EmissionModule(this); } }
        public partial struct MainModule
        {
            readonly ParticleSystem system;
            internal MainModule(ParticleSystem s) { system = s; }
            public int maxParticles { get { return system.maxParticles0; } set { system.maxParticles0 = value; } }
        }
        public partial struct EmissionModule
        {
            readonly ParticleSystem system;
            internal EmissionModule(ParticleSystem s) { system = s; }
            public bool enabled { get { return system.emissionEnabled; } set { system.emissionEnabled = value; } }
            /// <summary>
            /// Setting the rate keeps only the constant; Unity also keeps the curve's mode and
            /// curves.
            /// </summary>
            public MinMaxCurve rateOverTime { get { return new MinMaxCurve(system.rate); } set { system.rate = value.constant; } }
        }
        public partial struct MinMaxCurve
        {
            public float constant;
            public MinMaxCurve(float constant) { this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }
        }
    }

    public partial class ParticleSystemRenderer : Renderer { }
    public partial class Light : Behaviour { }
    public partial class Collider : Component { }
    public partial class BoxCollider : Collider { }
    public partial class Rigidbody : Component { public Vector3 linearVelocity; }
    public partial class Avatar : Object { }
    public partial class RuntimeAnimatorController : Object { }
    public partial struct AnimatorStateInfo { public int fullPathHash; public float normalizedTime; }
    public partial class Animator : Behaviour
    {
        public Avatar avatar;
        public RuntimeAnimatorController runtimeAnimatorController;
        public AnimatorCullingMode cullingMode;
        public AnimatorStateInfo state;
        /// <summary>
        /// The layer index is ignored, so every layer reports the same state; Unity keeps one state
        /// per layer.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) { return state; }
    }
}
