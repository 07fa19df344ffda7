// Stand-in for MagicaCloth2's ClothSerializeData (MagicaCloth2 runtime): the inspector settings of one cloth, the
// ones the plug-ins read and write, kept as plain serializable data so Object.Instantiate copies them.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagicaCloth2
{
    public enum ClothMeshWriteMode
    {
        Position,
        PositionAndNormal,
    }

    [Serializable]
    public class ClothSerializeData
    {
        public enum PaintMode
        {
            Manual,
            Texture_Fixed_Move,
        }

        public ClothProcess.ClothType clothType = ClothProcess.ClothType.MeshCloth;
        public List<Renderer> sourceRenderers = new List<Renderer>();
        public ClothMeshWriteMode meshWriteMode = ClothMeshWriteMode.PositionAndNormal;
        public PaintMode paintMode = PaintMode.Manual;
        public List<Texture2D> paintMaps = new List<Texture2D>();
        public List<Transform> rootBones = new List<Transform>();
        public SpringConstraint.SerializeData springConstraint = new SpringConstraint.SerializeData();
        public CustomSkinningSettings customSkinningSetting = new CustomSkinningSettings();
        public NormalAlignmentSettings normalAlignmentSetting = new NormalAlignmentSettings();
        public InertiaConstraint.SerializeData inertiaConstraint = new InertiaConstraint.SerializeData();
        public SelfCollisionConstraint.SerializeData selfCollisionConstraint = new SelfCollisionConstraint.SerializeData();
        public ColliderCollisionConstraint.SerializeData colliderCollisionConstraint = new ColliderCollisionConstraint.SerializeData();
        public CullingSettings cullingSettings = new CullingSettings();

        /// <summary>
        /// Copies every setting of <paramref name="source"/>, references included. With <paramref name="deepCopy"/>
        /// the lists and setting blocks are new copies.
        /// </summary>
        public void Import(ClothSerializeData source, bool deepCopy)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            clothType = source.clothType;
            meshWriteMode = source.meshWriteMode;
            paintMode = source.paintMode;
            sourceRenderers = Copy(source.sourceRenderers);
            paintMaps = Copy(source.paintMaps);
            rootBones = Copy(source.rootBones);
            springConstraint = source.springConstraint.Clone();
            customSkinningSetting = source.customSkinningSetting.Clone();
            normalAlignmentSetting = source.normalAlignmentSetting.Clone();
            inertiaConstraint = source.inertiaConstraint.Clone();
            selfCollisionConstraint = source.selfCollisionConstraint.Clone();
            colliderCollisionConstraint = source.colliderCollisionConstraint.Clone();
            cullingSettings = source.cullingSettings.Clone();
        }

        internal static List<T> Copy<T>(List<T> list)
        {
            return list == null ? new List<T>() : new List<T>(list);
        }

        /// <summary>
        /// The checks a build makes on these settings and on the vertex selection held beside them.
        /// </summary>
        internal ResultCode Validate(ClothSerializeData2 data2)
        {
            if (clothType == ClothProcess.ClothType.MeshCloth)
            {
                if (sourceRenderers == null || sourceRenderers.Count == 0) return ResultCode.Error("MeshCloth has no source renderer");
                var seen = new HashSet<Renderer>();
                for (int i = 0; i < sourceRenderers.Count; i++)
                {
                    Renderer renderer = sourceRenderers[i];
                    if (!renderer) return ResultCode.Error("Source renderer " + i + " is missing");
                    if (!seen.Add(renderer)) return ResultCode.Error("Source renderer " + i + " is listed twice");
                    Mesh mesh; Transform[] bones; string why;
                    if (!RendererSource.Read(renderer, out mesh, out bones, out why)) return ResultCode.Error("Source renderer " + i + ": " + why);
                    if (mesh.vertexCount == 0) return ResultCode.Error("Source renderer " + i + " has no vertices");
                }
                if (paintMode == PaintMode.Manual)
                {
                    if (data2 == null || data2.vertexAttributeList == null || data2.vertexAttributeList.Count == 0)
                        return ResultCode.Error("Manual paint mode has no vertex selection");
                    if (data2.vertexAttributeList.Count != sourceRenderers.Count)
                        return ResultCode.Error("Vertex selection count differs from source renderer count");
                    for (int i = 0; i < sourceRenderers.Count; i++)
                    {
                        Mesh mesh; Transform[] bones; string why;
                        RendererSource.Read(sourceRenderers[i], out mesh, out bones, out why);
                        VertexAttribute[] attributes = data2.vertexAttributeList[i];
                        if (attributes == null || attributes.Length != mesh.vertexCount)
                            return ResultCode.Error("Vertex selection " + i + " does not cover the renderer's " + mesh.vertexCount + " vertices");
                        foreach (VertexAttribute attribute in attributes)
                            if (attribute != VertexAttribute.Move && attribute != VertexAttribute.Fixed && attribute != VertexAttribute.Invalid)
                                return ResultCode.Error("Vertex selection " + i + " holds an unknown attribute");
                    }
                }
            }
            return ResultCode.Success();
        }
    }

    public class SpringConstraint
    {
        [Serializable]
        public class SerializeData
        {
            public SerializeData Clone()
            {
                return (SerializeData)MemberwiseClone();
            }
        }
    }

    public class InertiaConstraint
    {
        [Serializable]
        public class SerializeData
        {
            public Transform anchor;

            internal SerializeData Clone() { return (SerializeData)MemberwiseClone(); }
        }
    }

    public class SelfCollisionConstraint
    {
        [Serializable]
        public class SerializeData
        {
            public MagicaCloth syncPartner;

            internal SerializeData Clone() { return (SerializeData)MemberwiseClone(); }
        }
    }

    public class ColliderCollisionConstraint
    {
        [Serializable]
        public class SerializeData
        {
            public List<Transform> collisionBones = new List<Transform>();
            public List<ColliderComponent> colliderList = new List<ColliderComponent>();

            internal SerializeData Clone()
            {
                var copy = (SerializeData)MemberwiseClone();
                copy.collisionBones = ClothSerializeData.Copy(collisionBones);
                copy.colliderList = ClothSerializeData.Copy(colliderList);
                return copy;
            }
        }
    }

    [Serializable]
    public class CustomSkinningSettings
    {
        public bool enable;
        public List<Transform> skinningBones = new List<Transform>();

        internal CustomSkinningSettings Clone()
        {
            var copy = (CustomSkinningSettings)MemberwiseClone();
            copy.skinningBones = ClothSerializeData.Copy(skinningBones);
            return copy;
        }
    }

    [Serializable]
    public class NormalAlignmentSettings
    {
        public Transform adjustmentTransform;

        internal NormalAlignmentSettings Clone() { return (NormalAlignmentSettings)MemberwiseClone(); }
    }

    [Serializable]
    public class CullingSettings
    {
        public GameObject distanceCullingReferenceObject;
        public List<Renderer> cameraCullingRenderers = new List<Renderer>();

        internal CullingSettings Clone()
        {
            var copy = (CullingSettings)MemberwiseClone();
            copy.cameraCullingRenderers = ClothSerializeData.Copy(cameraCullingRenderers);
            return copy;
        }
    }
}
