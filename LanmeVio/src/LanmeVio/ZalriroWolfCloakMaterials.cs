/*
 * Builds a cloak material by copying the material of the 84-vertex renderer in the stock CapeWolf
 * prefab, then swapping in a source material's diffuse, normal and metallic maps and forcing tint,
 * hue and gloss properties to fixed values. The new material is appended to the caller's owned
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace LanmeVio {
    internal static class ZalriroWolfCloakMaterials {
        internal static Material Mantle(Material source,List<UnityEngine.Object> owned) {
            if (!source || !source.GetTexture("_MainTex") || !source.GetTexture("_BumpMap") ||
                !source.GetTexture("_MetallicGlossMap"))
                throw new InvalidOperationException(
                    "Original mantle diffuse/normal/material channels unavailable");
            GameObject asset=PrefabManager.Instance.GetPrefab("CapeWolf");
            // Searches inactive children too; SingleOrDefault gives null when no renderer has an
            // 84-vertex mesh and throws when more than one does.
            SkinnedMeshRenderer exact = asset
                ? asset.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .SingleOrDefault(x=>x.sharedMesh&&x.sharedMesh.vertexCount==84)
                : null;
            if (!exact || !exact.sharedMaterial || !exact.sharedMaterial.shader ||
                !exact.sharedMaterial.shader.isSupported)
                throw new InvalidOperationException(
                    "Exact supported stock cape shader unavailable");
            Material material=new Material(exact.sharedMaterial);
            material.name="ZalriroWolfCloak_R10Mantle_NativeChannels";
            // Added to owned before the channel loop, so it stays listed even if a missing
            // property throws below.
            owned.Add(material);
            foreach (string property in new string[] {"_MainTex","_BumpMap","_MetallicGlossMap"}) {
                if (!material.HasProperty(property))
                    throw new InvalidOperationException("Native cape channel unavailable "+property);
                material.SetTexture(property,source.GetTexture(property));
                material.SetTextureScale(property,source.GetTextureScale(property));
                material.SetTextureOffset(property,source.GetTextureOffset(property));
            }
            // These overrides apply only when the shader declares the property, so a missing one
            // is not an error, unlike the three texture channels.
            if (material.HasProperty("_BumpScale")) material.SetFloat("_BumpScale",1f);
            if (material.HasProperty("_Color")) material.SetColor("_Color",Color.white);
            if (material.HasProperty("_MetalColor")) material.SetColor("_MetalColor",Color.white);
            foreach (string property in new string[] {"_Hue","_Saturation","_Value"})
                if (material.HasProperty(property)) material.SetFloat(property,0f);
            foreach (string property in new string[] {"_Metallic","_Glossiness","_MetalGloss","_UseGlossmap"})
                if (material.HasProperty(property)) material.SetFloat(property,1f);
            material.EnableKeyword("_NORMALMAP");
            material.EnableKeyword("_METALLICGLOSSMAP");
            return material;
        }
    }
}
