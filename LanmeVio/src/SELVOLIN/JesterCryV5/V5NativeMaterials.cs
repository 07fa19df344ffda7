/*
 * CreatePlayerMaterials and CreateArmorMaterials both delegate to Create and differ only in
 * glossiness and whether a missing atlas may fall back to a flat colour. Create takes the first
 * supported Custom/Player material on the native body as a template. It builds one new material
 * per source slot in the same order. Each new material goes into the caller's owned collection as
 * soon as it exists, so the caller can dispose of it even if a later slot throws.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace SELVOLIN.JesterCryV5
{
    // Builds base-only copies of the native Custom/Player material, one per
    // bundled source slot, using each source's base atlas with identity mapping.
    public static class V5NativeMaterials
    {
        public static Material[] CreatePlayerMaterials(SkinnedMeshRenderer nativeBody,
            Material[] bundledSourceMaterials, System.Collections.Generic.ICollection<UnityEngine.Object> owned,
            Action<string> log, bool allowFlatColorFallback = false)
        {
            // Player materials use gloss 0.2 and may opt into the flat-colour fallback.
            return Create(nativeBody, bundledSourceMaterials, owned, log, 0.2f, allowFlatColorFallback);
        }
        public static Material[] CreateArmorMaterials(SkinnedMeshRenderer nativeBody,
            Material[] bundledSourceMaterials, System.Collections.Generic.ICollection<UnityEngine.Object> owned,
            Action<string> log, bool cape = false)
        {
            // Armour uses gloss 0.14, or 0.1 for a cape, and never allows the flat fallback.
            return Create(nativeBody, bundledSourceMaterials, owned, log, cape ? 0.1f : 0.14f, false);
        }

        static Material[] Create(SkinnedMeshRenderer nativeBody, Material[] sources,
            System.Collections.Generic.ICollection<UnityEngine.Object> owned, Action<string> log,
            float glossiness, bool allowFlat)
        {
            // A null or empty sources array or a missing owned collection fails before any
            // material is created.
            if (!nativeBody || sources == null || sources.Length == 0 || owned == null)
                throw new ArgumentException("Native body, source material slots, and owned-object collection required.");
            Material template = null;
            // The first matching slot in sharedMaterials order wins; materials with an unsupported
            // Custom/Player shader are passed over.
            foreach (Material m in nativeBody.sharedMaterials)
                if (m && m.shader && m.shader.name == "Custom/Player" && m.shader.isSupported)
                {
                    template = m;
                    break;
                }
            if (!template)
                throw new InvalidOperationException("Actual native body has no supported Custom/Player material.");
            // The template must expose all three texture slots that receive the atlas below.
            foreach (string required in new string[] { "_MainTex", "_ChestTex", "_LegsTex" })
                if (!template.HasProperty(required))
                    throw new InvalidOperationException("Native Player lacks " + required);
            Material[] results = new Material[sources.Length];
            for (int slot = 0; slot < sources.Length; slot++)
            {
                Material source = sources[slot];
                if (!source) throw new InvalidOperationException("Missing source material slot " + slot);
                // A missing _MainTex property and an empty _MainTex are treated the same.
                Texture atlas = source.HasProperty("_MainTex") ? source.GetTexture("_MainTex") : null;
                Color flatColor = Color.white;
                if (!atlas)
                {
                    if (!allowFlat)
                        throw new InvalidOperationException("Missing paired base atlas: " + source.name);
                    atlas = Texture2D.whiteTexture;
                    // The white texture is tinted by the source colour with alpha forced to 1: a
                    // source _Color of (0.3, 0.2, 0.1, 0.5) becomes (0.3, 0.2, 0.1, 1).
                    flatColor = source.HasProperty("_Color") ? source.GetColor("_Color") : Color.white;
                    flatColor.a = 1f;
                    if (log != null)
                        log("PROCEDURAL_PANTS_FLAT_COLOR_APPROXIMATION: " + source.name);
                }
                Material m = new Material(template); m.name = source.name + "_NativePlayer_BaseOnly";
                // Registered before it is configured, so a later exception still leaves it tracked
                // for cleanup.
                owned.Add(m);
                Shader shader = m.shader;
                // Every 2D texture slot is cleared first, so no template texture shows through a
                // property not set below.
                for (int p = 0; p < shader.GetPropertyCount(); p++)
                    if (shader.GetPropertyType(p) == ShaderPropertyType.Texture
                        && shader.GetPropertyTextureDimension(p) == TextureDimension.Tex2D)
                        m.SetTexture(shader.GetPropertyName(p), null);
                foreach (string property in new string[] { "_MainTex", "_ChestTex", "_LegsTex" })
                {
                    // The same atlas fills the skin, chest and legs slots.
                    m.SetTexture(property, atlas);
                    // Unmodified bundled UVs remain authoritative.  Copy-modified
                    // fixtures supply explicit identity transforms as well.
                    m.SetTextureScale(property, Vector2.one);
                    m.SetTextureOffset(property, Vector2.zero);
                }
                // These tints are white unless the flat fallback chose a source colour.
                foreach (string colour in new string[] { "_Color", "_SkinColor", "_ChestColor", "_LegsColor" })
                    if (m.HasProperty(colour)) m.SetColor(colour, flatColor);
                // Clearing the normal and emission maps leaves the base atlas as the only texture.
                foreach (string normal in new string[] { "_BumpMap", "_SkinBumpMap", "_ChestBumpMap",
                    "_LegsBumpMap", "_EmissionMap" })
                    if (m.HasProperty(normal)) m.SetTexture(normal, null);
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
                // Emission is disabled both by black colour and by turning off the keyword.
                m.DisableKeyword("_EMISSION");
                // Set writes only properties the shader has, so absent names are skipped without
                // error.
                Set(m, "_Glossiness", glossiness);
                Set(m, "_MetalGlossiness", 0f);
                Set(m, "_MetalGloss", 0f);
                Set(m, "_Metallic", 0f);
                results[slot] = m;
                if (log != null)
                    log("MATERIAL slot=" + slot + " source=" + source.name + " atlas=" + atlas.name
                        + " shader=" + shader.name + " queue=" + m.renderQueue + " baseOnly=true gloss=" + glossiness);
            }
            return results;
        }

        private static void Set(Material material, string property, float value)
        {
            if (material.HasProperty(property)) material.SetFloat(property, value);
        }
    }
}
