// Stand-in for MagicaCloth2's RenderSetupData and TransformRecord (MagicaCloth2 runtime): what a cloth reads from
// its source renderer (mesh counts, bones and the pose of each transform it records), from the live renderer.
using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;

namespace MagicaCloth2
{
    /// <summary>
    /// A transform and, when asked to read it, its pose at the time of construction.
    /// </summary>
    [Serializable]
    public class TransformRecord
    {
        [SerializeField] internal Transform transform;
        [SerializeField] internal bool recorded;
        [SerializeField] internal Vector3 scale;

        TransformRecord()
        {
        }

        public TransformRecord(Transform transform, bool read)
        {
            this.transform = transform;
            if (read && transform)
            {
                recorded = true;
                scale = transform.lossyScale;
            }
        }
    }

    /// <summary>
    /// The mesh and bones behind a source renderer: a SkinnedMeshRenderer's shared mesh and bones, the only kind the
    /// plug-in hands a cloth.
    /// </summary>
    static class RendererSource
    {
        internal static bool Read(Renderer renderer, out Mesh mesh, out Transform[] bones, out string error)
        {
            mesh = null; bones = new Transform[0]; error = null;
            if (!renderer) { error = "renderer is missing"; return false; }
            if (renderer is SkinnedMeshRenderer skin)
            {
                mesh = skin.sharedMesh;
                bones = skin.bones ?? new Transform[0];
                if (!mesh) { error = "skinned renderer has no mesh"; return false; }
                for (int i = 0; i < bones.Length; i++)
                    if (!bones[i]) { error = "bone " + i + " is missing"; return false; }
                if (bones.Length != 0 && mesh.bindposes.Length != bones.Length) { error = "bindpose count differs from bone count"; return false; }
                return true;
            }
            error = "renderer kind " + renderer.GetType().Name + " is not a mesh source";
            return false;
        }

        /// <summary>
        /// The transforms a setup records: each bone once in palette order, then the renderer's own transform
        /// (unless it is one of the bones); <paramref name="renderTransformIndex"/> is where the renderer's is.
        /// </summary>
        internal static List<Transform> TransformList(Renderer renderer, Transform[] bones, out int renderTransformIndex)
        {
            var list = new List<Transform>();
            foreach (Transform bone in bones)
                if (!list.Contains(bone)) list.Add(bone);
            renderTransformIndex = list.IndexOf(renderer.transform);
            if (renderTransformIndex < 0)
            {
                renderTransformIndex = list.Count;
                list.Add(renderer.transform);
            }
            return list;
        }

        internal static bool HasBoneWeight(Mesh mesh, Transform[] bones)
        {
            return bones.Length != 0 && mesh.vertexCount != 0 && mesh.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.BlendIndices);
        }
    }

    /// <summary>
    /// Reads a renderer's mesh and bones. <see cref="transformList"/> holds the renderer's bones in palette order
    /// followed by the renderer's own transform; the per-transform arrays are filled from the live transforms.
    /// When the renderer cannot be read the lists stay empty and the data is refused by
    /// <see cref="ClothInitSerializeData.Serialize"/>.
    /// </summary>
    public class RenderSetupData : IDisposable
    {
        public int vertexCount;
        public int skinBoneCount;
        public bool hasBoneWeight;
        public List<Transform> transformList = new List<Transform>();
        public float3[] transformPositions = new float3[0];
        public quaternion[] transformRotations = new quaternion[0];
        public float3[] transformLocalPositions = new float3[0];
        public quaternion[] transformLocalRotations = new quaternion[0];
        public Vector3[] transformScales = new Vector3[0];

        internal readonly Renderer renderer;
        internal int renderTransformIndex = -1;
        internal ResultCode result;
        internal bool disposed;

        /// <param name="referenceInitSetupData">Stored setup data to read from instead of the renderer; the stand-in
        /// reads live renderers only and takes null here.</param>
        public RenderSetupData(RenderSetupSerializeData referenceInitSetupData, Renderer ren)
        {
            if (referenceInitSetupData != null)
                throw new NotSupportedException("The MagicaCloth2 stand-in reads setup data from live renderers only");
            renderer = ren;
            Mesh mesh; Transform[] bones; string why;
            if (!RendererSource.Read(ren, out mesh, out bones, out why))
            {
                result = ResultCode.Error(why);
                return;
            }
            vertexCount = mesh.vertexCount;
            skinBoneCount = bones.Length;
            hasBoneWeight = RendererSource.HasBoneWeight(mesh, bones);
            transformList = RendererSource.TransformList(ren, bones, out renderTransformIndex);
            int count = transformList.Count;
            transformPositions = new float3[count];
            transformRotations = new quaternion[count];
            transformLocalPositions = new float3[count];
            transformLocalRotations = new quaternion[count];
            transformScales = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                Transform t = transformList[i];
                transformPositions[i] = t.position;
                transformRotations[i] = t.rotation;
                transformLocalPositions[i] = t.localPosition;
                transformLocalRotations[i] = t.localRotation;
                transformScales[i] = t.lossyScale;
            }
            result = ResultCode.Success();
        }

        public void Dispose()
        {
            disposed = true;
        }
    }
}
