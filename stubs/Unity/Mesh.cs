// Stand-in for the Unity engine's Mesh (UnityEngine.CoreModule) and Unity.Collections.NativeArray: vertex data, submesh
// triangles, bone weights and bindposes, blend shapes, and the vertex-attribute/stream view of that data.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using UnityEngine.Rendering;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }

    public partial struct NativeArray<T> : IDisposable where T : struct
    {
        readonly T[] items;
        /// <summary>
        /// The allocator argument is ignored, and the items live in a managed copy of the array.
        /// Unity instead allocates native memory from the chosen allocator.
        /// </summary>
        public NativeArray(T[] array, Allocator allocator) { items = (T[])array.Clone(); }
        public int Length { get { return items.Length; } }
        public T this[int index] { get { return items[index]; } set { items[index] = value; } }
        /// <summary>
        /// Dispose does nothing here, so the array stays readable afterwards. In Unity, Dispose
        /// frees the memory, and any use after Dispose throws.
        /// </summary>
        public void Dispose() { }
    }
}

namespace UnityEngine.Rendering
{
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices }
    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    [Serializable]
    public partial struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public partial struct BoneWeight1
    {
        public int boneIndex;
        public float weight;
    }

    public sealed partial class Mesh : Object
    {
        [Serializable]
        sealed class BlendShape { public string Name; public List<float> Weights = new List<float>(); public List<Vector3[]> Deltas = new List<Vector3[]>(), Normals = new List<Vector3[]>(), Tangents = new List<Vector3[]>(); }

        Vector3[] positions = new Vector3[0], normalList = new Vector3[0];
        Vector4[] tangentList = new Vector4[0];
        Color[] colorList = new Color[0];
        readonly List<Vector4>[] uvChannels = Enumerable.Range(0, 8).Select(i => new List<Vector4>()).ToArray();
        List<int[]> submeshes = new List<int[]> { new int[0] };
        List<MeshTopology> topologies = new List<MeshTopology> { MeshTopology.Triangles };
        BoneWeight[] weights = new BoneWeight[0];
        Matrix4x4[] poses = new Matrix4x4[0];
        List<BlendShape> shapes = new List<BlendShape>();
        bool readable = true;
        public Bounds bounds;

        public Mesh() { }
        public bool isReadable { get { return readable; } }
        /// <summary>With markNoLongerReadable the CPU copy is gone, as after Unity's upload.</summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) readable = false; }
        void Readable() { if (!readable) throw new InvalidOperationException("Not allowed to access vertices on mesh '" + name + "' (isReadable is false)"); }

        public int vertexCount { get { return positions.Length; } }
        public Vector3[] vertices { get { Readable(); return (Vector3[])positions.Clone(); } set { positions = (Vector3[])value.Clone(); } }
        public Vector3[] normals { get { Readable(); return (Vector3[])normalList.Clone(); } set { normalList = (Vector3[])value.Clone(); } }
        public Vector4[] tangents { get { Readable(); return (Vector4[])tangentList.Clone(); } set { tangentList = (Vector4[])value.Clone(); } }
        public Color[] colors { get { Readable(); return (Color[])colorList.Clone(); } set { colorList = (Color[])value.Clone(); } }
        public Vector2[] uv
        {
            get { Readable(); return uvChannels[0].Select(v => new Vector2(v.x, v.y)).ToArray(); }
            set { uvChannels[0].Clear(); uvChannels[0].AddRange(value.Select(v => new Vector4(v.x, v.y, 0, 0))); }
        }
        public void GetUVs(int channel, List<Vector4> result) { Readable(); result.Clear(); result.AddRange(uvChannels[channel]); }

        public int subMeshCount
        {
            get { return submeshes.Count; }
            set { while (submeshes.Count < value) { submeshes.Add(new int[0]); topologies.Add(MeshTopology.Triangles); } if (submeshes.Count > value) { submeshes.RemoveRange(value, submeshes.Count - value); topologies.RemoveRange(value, topologies.Count - value); } }
        }
        public int[] triangles
        {
            get { Readable(); return submeshes.SelectMany(s => s).ToArray(); }
            set { subMeshCount = 1; SetTriangles(value, 0); }
        }
        public int[] GetTriangles(int submesh) { Readable(); return (int[])submeshes[submesh].Clone(); }
        public MeshTopology GetTopology(int submesh) { return topologies[submesh]; }
        public void SetTriangles(int[] indices, int submesh, bool calculateBounds = true)
        {
            if (indices.Length % 3 != 0 || indices.Any(i => i < 0 || i >= positions.Length)) throw new ArgumentException("Mesh.SetTriangles: indices out of bounds or not a triangle list");
            submeshes[submesh] = (int[])indices.Clone(); topologies[submesh] = MeshTopology.Triangles;
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> indices, int submesh, bool calculateBounds = true) { SetTriangles(indices.ToArray(), submesh, calculateBounds); }
        public void RecalculateBounds()
        {
            if (positions.Length == 0) { bounds = new Bounds(); return; }
            Vector3 min = positions[0], max = positions[0];
            foreach (Vector3 p in positions) { for (int i = 0; i < 3; i++) { min[i] = Math.Min(min[i], p[i]); max[i] = Math.Max(max[i], p[i]); } }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        public Matrix4x4[] bindposes { get { return (Matrix4x4[])poses.Clone(); } set { poses = (Matrix4x4[])value.Clone(); } }
        public BoneWeight[] boneWeights { get { Readable(); return (BoneWeight[])weights.Clone(); } set { weights = (BoneWeight[])value.Clone(); } }
        /// <summary>The positive weights of each vertex, heaviest first.</summary>
        public NativeArray<BoneWeight1> GetAllBoneWeights()
        {
            return new NativeArray<BoneWeight1>(weights.SelectMany(Positive).ToArray(), Allocator.None);
        }
        public NativeArray<byte> GetBonesPerVertex() { return new NativeArray<byte>(weights.Select(w => (byte)Positive(w).Count()).ToArray(), Allocator.None); }
        static IEnumerable<BoneWeight1> Positive(BoneWeight w)
        {
            return new[] { new BoneWeight1 { boneIndex = w.boneIndex0, weight = w.weight0 }, new BoneWeight1 { boneIndex = w.boneIndex1, weight = w.weight1 },
                new BoneWeight1 { boneIndex = w.boneIndex2, weight = w.weight2 }, new BoneWeight1 { boneIndex = w.boneIndex3, weight = w.weight3 } }
                .Where(x => x.weight > 0f).OrderByDescending(x => x.weight);
        }

        public int blendShapeCount { get { return shapes.Count; } }
        public string GetBlendShapeName(int index) { return shapes[index].Name; }
        public int GetBlendShapeIndex(string shapeName) { return shapes.FindIndex(s => s.Name == shapeName); }
        public int GetBlendShapeFrameCount(int index) { return shapes[index].Weights.Count; }
        public float GetBlendShapeFrameWeight(int index, int frame) { return shapes[index].Weights[frame]; }
        public void GetBlendShapeFrameVertices(int index, int frame, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            BlendShape s = shapes[index];
            Array.Copy(s.Deltas[frame], deltaVertices, vertexCount);
            if (deltaNormals != null) Array.Copy(s.Normals[frame], deltaNormals, vertexCount);
            if (deltaTangents != null) Array.Copy(s.Tangents[frame], deltaTangents, vertexCount);
        }
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            if (deltaVertices == null || deltaVertices.Length != vertexCount) throw new ArgumentException("Blend shape frame needs one delta per vertex");
            BlendShape s = shapes.FirstOrDefault(x => x.Name == shapeName);
            if (s == null) { s = new BlendShape { Name = shapeName }; shapes.Add(s); }
            else if (s.Weights.Count > 0 && frameWeight <= s.Weights[s.Weights.Count - 1]) throw new ArgumentException("Blend shape frame weights must increase");
            s.Weights.Add(frameWeight);
            s.Deltas.Add((Vector3[])deltaVertices.Clone());
            s.Normals.Add(deltaNormals != null ? (Vector3[])deltaNormals.Clone() : new Vector3[vertexCount]);
            s.Tangents.Add(deltaTangents != null ? (Vector3[])deltaTangents.Clone() : new Vector3[vertexCount]);
        }
        public void ClearBlendShapes() { shapes.Clear(); }

        // Vertex layout: stream 0 interleaves position, normal, tangent and the first UV channel; stream 1 holds the
        // skin as Float32x4 blend weights followed by UInt32x4 blend indices.
        IEnumerable<(VertexAttribute attribute, int stream, int dimension, VertexAttributeFormat format)> Layout()
        {
            // Color and every UV channel past the first are never listed here. So in this stub
            // HasVertexAttribute(Color) stays false even after colors are assigned, unlike Unity,
            // which reports each attribute the mesh holds.
            yield return (VertexAttribute.Position, 0, 3, VertexAttributeFormat.Float32);
            if (normalList.Length > 0) yield return (VertexAttribute.Normal, 0, 3, VertexAttributeFormat.Float32);
            if (tangentList.Length > 0) yield return (VertexAttribute.Tangent, 0, 4, VertexAttributeFormat.Float32);
            if (uvChannels[0].Count > 0) yield return (VertexAttribute.TexCoord0, 0, 2, VertexAttributeFormat.Float32);
            if (weights.Length > 0) { yield return (VertexAttribute.BlendWeight, 1, 4, VertexAttributeFormat.Float32); yield return (VertexAttribute.BlendIndices, 1, 4, VertexAttributeFormat.UInt32); }
        }
        public bool HasVertexAttribute(VertexAttribute a) { return Layout().Any(l => l.attribute == a); }
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute a) { return Layout().First(l => l.attribute == a).format; }
        public int GetVertexAttributeDimension(VertexAttribute a) { return Layout().Where(l => l.attribute == a).Select(l => l.dimension).FirstOrDefault(); }
        public int GetVertexAttributeStream(VertexAttribute a) { return Layout().Where(l => l.attribute == a).Select(l => l.stream).DefaultIfEmpty(-1).First(); }
        public int GetVertexAttributeOffset(VertexAttribute a)
        {
            int stream = GetVertexAttributeStream(a), offset = 0;
            foreach (var l in Layout()) { if (l.attribute == a) return offset; if (l.stream == stream) offset += l.dimension * 4; }
            return -1;
        }
        public int GetVertexBufferStride(int stream) { return Layout().Where(l => l.stream == stream).Sum(l => l.dimension * 4); }
        byte[] VertexData(int stream)
        {
            int stride = GetVertexBufferStride(stream);
            byte[] data = new byte[stride * vertexCount];
            for (int v = 0; v < vertexCount; v++)
            {
                var values = new List<float>(); var ints = new List<uint>();
                foreach (var l in Layout().Where(l => l.stream == stream))
                    switch (l.attribute)
                    {
                        case VertexAttribute.Position: values.AddRange(new[] { positions[v].x, positions[v].y, positions[v].z }); break;
                        case VertexAttribute.Normal: values.AddRange(new[] { normalList[v].x, normalList[v].y, normalList[v].z }); break;
                        case VertexAttribute.Tangent: values.AddRange(new[] { tangentList[v].x, tangentList[v].y, tangentList[v].z, tangentList[v].w }); break;
                        case VertexAttribute.TexCoord0: values.AddRange(new[] { uvChannels[0][v].x, uvChannels[0][v].y }); break;
                        case VertexAttribute.BlendWeight: values.AddRange(new[] { weights[v].weight0, weights[v].weight1, weights[v].weight2, weights[v].weight3 }); break;
                        case VertexAttribute.BlendIndices: foreach (int i in new[] { weights[v].boneIndex0, weights[v].boneIndex1, weights[v].boneIndex2, weights[v].boneIndex3 }) values.Add(BitConverter.ToSingle(BitConverter.GetBytes((uint)i), 0)); break;
                    }
                Buffer.BlockCopy(values.ToArray(), 0, data, v * stride, stride);
            }
            return data;
        }

        public static MeshDataArray AcquireReadOnlyMeshData(Mesh mesh) { return new MeshDataArray(mesh); }
        public partial struct MeshDataArray : IDisposable
        {
            readonly Mesh[] meshes;
            internal MeshDataArray(Mesh mesh) { meshes = new[] { mesh }; }
            public MeshData this[int index] { get { return new MeshData(meshes[index]); } }
            /// <summary>
            /// Dispose does nothing in this stub. Unity releases the acquired data here and expects
            /// every MeshDataArray to be disposed.
            /// </summary>
            public void Dispose() { }
        }
        public partial struct MeshData
        {
            readonly Mesh mesh;
            internal MeshData(Mesh mesh) { this.mesh = mesh; }
            public NativeArray<T> GetVertexData<T>(int stream = 0) where T : struct
            {
                byte[] bytes = mesh.VertexData(stream);
                T[] items = new T[bytes.Length / System.Runtime.InteropServices.Marshal.SizeOf<T>()];
                Buffer.BlockCopy(bytes, 0, items, 0, bytes.Length);
                return new NativeArray<T>(items, Allocator.None);
            }
        }
    }
}
