/*
 * ConvertClone mirrors every transform of an imported clone and then builds a mirrored copy of its
 * single skinned mesh. It checks that copy against the untouched source with
 * ValidateConversionOnly before assigning it, so if any check throws, the renderer keeps the
 * source mesh. The new mesh is added to owned for the caller to destroy. RegisterUnderPlayer
 * separately places a root at a fixed offset under a host.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace LanmeVio
{
    /// <summary>
    /// Coordinate conversion.  Mirroring every point p = (x,y,z) through the
    /// root-local X=0/YZ plane: positions, normals, tangents and bindposes are
    /// reflected, triangle winding is swapped, and all other mesh data is kept.
    /// No per-part rotation or canonical-space frame multiplication exists in
    /// this module.
    /// </summary>
    public static class ZalriroV5CanonicalCoordinates
    {
        /// <summary>
        /// Negates only X. Applying it twice returns the input exactly, which the validation relies
        /// on.
        /// </summary>
        private static Vector3 Reflect(Vector3 a) { return new Vector3(-a.x, a.y, a.z); }
        /// <summary>
        /// Computes S·M·S with S = diag(-1,1,1,1) by negating the entries where exactly one of row
        /// and column is 0. For example, [0,1] and [1,0] flip while [0,0] and [1,2] stay. The
        /// function is its own inverse, and because Matrix4x4 is a struct, the caller's matrix is
        /// not changed.
        /// </summary>
        private static Matrix4x4 Conjugate(Matrix4x4 a)
        {
            for (int row = 0; row < 4; ++row)
                for (int column = 0; column < 4; ++column)
                    if ((row == 0) != (column == 0)) a[row, column] = -a[row, column];
            return a;
        }

        /// <summary>
        /// Set local position/rotation/scale after parenting, so the placement
        /// is independent of world scale.
        /// </summary>
        public static void RegisterUnderPlayer(Transform root, Transform host)
        {
            // Passing false keeps the local values rather than preserving the world pose, so the
            // assignments below are relative to host.
            root.SetParent(host, false);
            // The first three entries of PlayerRegistration are the x, y and z offsets.
            root.localPosition = new Vector3((float)ZalriroV5MotionData.PlayerRegistration[0],
                                             (float)ZalriroV5MotionData.PlayerRegistration[1],
                                             (float)ZalriroV5MotionData.PlayerRegistration[2]);
            root.localRotation = Quaternion.identity;
            root.localScale = Vector3.one;
        }

        public static void ConvertClone(GameObject importedClone, ICollection<UnityEngine.Object> owned)
        {
            if (!importedClone) throw new ArgumentNullException("importedClone");
            var renderers = importedClone.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            // Exactly one SkinnedMeshRenderer is allowed anywhere in the clone, including inactive
            // children.
            if (renderers.Length != 1) throw new InvalidOperationException("Expected one independently imported equipment renderer");
            SkinnedMeshRenderer mirroredRenderer = renderers[0];
            Mesh source = mirroredRenderer.sharedMesh;
            if (!source || !source.isReadable) throw new InvalidOperationException("Readable imported source mesh required");
            // GetComponentsInChildren includes the clone's own root, so the root's transform is
            // mirrored too.
            foreach (Transform t in importedClone.GetComponentsInChildren<Transform>(true))
            {
                Vector3 p = t.localPosition;
                Quaternion r = t.localRotation;
                t.localPosition = Reflect(p);
                // Mirror the rotation through the YZ plane; W is unchanged.
                t.localRotation = new Quaternion(r.x, -r.y, -r.z, r.w);
            }
            // The copy is edited while source stays unchanged, so validation can compare the two.
            Mesh mesh = UnityEngine.Object.Instantiate(source);
            mesh.name = source.name + "_NATIVE_COORDINATE_TEST_COPY";
            if (owned != null) owned.Add(mesh);

            var vertices = source.vertices; for (int i = 0; i < vertices.Length; ++i) vertices[i] = Reflect(vertices[i]); mesh.vertices = vertices;
            var normals = source.normals; for (int i = 0; i < normals.Length; ++i) normals[i] = Reflect(normals[i]); mesh.normals = normals;
            // Tangent X is reflected like a normal, and W is negated because a mirror reverses
            // handedness.
            var tangents = source.tangents; for (int i = 0; i < tangents.Length; ++i) tangents[i] = new Vector4(-tangents[i].x, tangents[i].y, tangents[i].z, -tangents[i].w); mesh.tangents = tangents;
            var poses = source.bindposes; for (int i = 0; i < poses.Length; ++i) poses[i] = Conjugate(poses[i]); mesh.bindposes = poses;
            for (int s = 0; s < source.subMeshCount; ++s)
            {
                // A non-triangle submesh throws after the copy has already been added to owned.
                if (source.GetTopology(s) != MeshTopology.Triangles) throw new InvalidOperationException("Expected triangle submesh");
                var triangles = source.GetTriangles(s);
                // Swapping the second and third index turns (a, b, c) into (a, c, b), which
                // reverses the winding that the reflection would otherwise turn inside out.
                for (int i = 0; i < triangles.Length; i += 3) { int second = triangles[i+1]; triangles[i+1] = triangles[i+2]; triangles[i+2] = second; }
                mesh.SetTriangles(triangles, s, false);
            }
            // Instantiate copies the blend shapes, so they are cleared and re-added with reflected
            // deltas in the same order and with the same frame weights.
            mesh.ClearBlendShapes();
            for (int shape = 0; shape < source.blendShapeCount; ++shape)
            {
                string name = source.GetBlendShapeName(shape);
                int frames = source.GetBlendShapeFrameCount(shape);
                for (int frame = 0; frame < frames; ++frame)
                {
                    var dv = new Vector3[source.vertexCount]; var dn = new Vector3[source.vertexCount]; var dt = new Vector3[source.vertexCount];
                    source.GetBlendShapeFrameVertices(shape, frame, dv, dn, dt);
                    for (int i=0;i<dv.Length;++i) { dv[i] = Reflect(dv[i]); dn[i] = Reflect(dn[i]); dt[i] = Reflect(dt[i]); }
                    mesh.AddBlendShapeFrame(name, source.GetBlendShapeFrameWeight(shape, frame), dv, dn, dt);
                }
            }
            // Only the centre is reflected; the extents are unchanged by a mirror.
            Bounds b = source.bounds; b.center = Reflect(b.center); mesh.bounds = b;
            // Mirror the renderer's local bounds to match the converted mesh.
            Bounds localBounds = mirroredRenderer.localBounds; localBounds.center = Reflect(localBounds.center); mirroredRenderer.localBounds = localBounds;
            ValidateConversionOnly(source, mesh);
            mirroredRenderer.sharedMesh = mesh;
        }

        /// <summary>
        /// Uses exact equality with no tolerance; negating a float is exact, so a correct
        /// reflection always compares equal.
        /// </summary>
        private static bool Same(Vector3 a, Vector3 b) { return a.x == b.x && a.y == b.y && a.z == b.z; }
        private static void Require(bool ok, string error) { if (!ok) throw new InvalidOperationException("Coordinate-only copy failed: " + error); }
        /// <summary>
        /// Every attribute must be either identical or exactly equal to the source once reflected
        /// back, so any other change to the copy throws.
        /// </summary>
        private static void ValidateConversionOnly(Mesh source, Mesh copy)
        {
            Require(source.vertexCount == copy.vertexCount && source.subMeshCount == copy.subMeshCount && source.blendShapeCount == copy.blendShapeCount, "counts");
            var sv = source.vertices; var tv = copy.vertices;
            for (int i=0;i<sv.Length;++i) Require(Same(sv[i], Reflect(tv[i])), "position involution");
            sv = source.normals; tv = copy.normals;
            Require(sv.Length == tv.Length, "normal count");
            for (int i=0;i<sv.Length;++i) Require(Same(sv[i], Reflect(tv[i])), "normal involution");
            var st = source.tangents; var tt = copy.tangents;
            Require(st.Length == tt.Length, "tangent count");
            for (int i=0;i<st.Length;++i) Require(st[i].x==-tt[i].x && st[i].y==tt[i].y && st[i].z==tt[i].z && st[i].w==-tt[i].w, "tangent involution");
            var sUV = new List<Vector4>(); var tUV = new List<Vector4>();
            // All eight UV channels are compared as Vector4 values and must be unchanged.
            for (int channel = 0; channel < 8; ++channel) { source.GetUVs(channel, sUV); copy.GetUVs(channel, tUV); Require(sUV.Count == tUV.Count, "UV channel count"); for (int i=0;i<sUV.Count;++i) Require(sUV[i]==tUV[i], "UV unchanged"); }
            var sc = source.colors; var tc = copy.colors;
            Require(sc.Length == tc.Length, "colors count");
            for (int i=0;i<sc.Length;++i) Require(sc[i]==tc[i], "colors unchanged");
            // The using blocks dispose the native arrays even if a check throws.
            using (NativeArray<BoneWeight1> sw = source.GetAllBoneWeights()) using (NativeArray<BoneWeight1> tw = copy.GetAllBoneWeights())
            using (NativeArray<byte> sb = source.GetBonesPerVertex()) using (NativeArray<byte> tb = copy.GetBonesPerVertex())
            {
                Require(sw.Length == tw.Length && sb.Length == tb.Length, "weight lengths");
                for (int i=0;i<sw.Length;++i) Require(sw[i].boneIndex==tw[i].boneIndex && sw[i].weight==tw[i].weight, "weights unchanged");
                for (int i=0;i<sb.Length;++i) Require(sb[i]==tb[i], "support unchanged");
            }
            Matrix4x4[] a = source.bindposes, bb = copy.bindposes;
            Require(a.Length == bb.Length, "bindpose count");
            for (int bone=0; bone<a.Length; ++bone)
            {
                // Conjugating the copy's bindpose again must give back the source bindpose
                // exactly.
                Matrix4x4 expected = Conjugate(bb[bone]);
                for (int i=0;i<16;++i) Require(a[bone][i]==expected[i], "bindpose involution");
            }
            for (int s=0;s<source.subMeshCount;++s)
            {
                int[] ta = source.GetTriangles(s), tb = copy.GetTriangles(s);
                Require(ta.Length == tb.Length, "triangle count");
                for (int i=0;i<ta.Length;i+=3)
                    Require(ta[i]==tb[i] && ta[i+1]==tb[i+2] && ta[i+2]==tb[i+1], "triangle winding only");
            }
            for (int shape=0; shape<source.blendShapeCount; ++shape)
            {
                Require(source.GetBlendShapeName(shape) == copy.GetBlendShapeName(shape) && source.GetBlendShapeFrameCount(shape) == copy.GetBlendShapeFrameCount(shape), "shape identity");
                for (int frame=0; frame<source.GetBlendShapeFrameCount(shape); ++frame)
                {
                    Require(source.GetBlendShapeFrameWeight(shape, frame) == copy.GetBlendShapeFrameWeight(shape, frame), "shape frame weight");
                    var v0=new Vector3[source.vertexCount]; var n0=new Vector3[source.vertexCount]; var t0=new Vector3[source.vertexCount];
                    var v1=new Vector3[copy.vertexCount]; var n1=new Vector3[copy.vertexCount]; var t1=new Vector3[copy.vertexCount];
                    source.GetBlendShapeFrameVertices(shape, frame, v0, n0, t0);
                    copy.GetBlendShapeFrameVertices(shape, frame, v1, n1, t1);
                    for (int i=0;i<v0.Length;++i)
                        Require(Same(v0[i],Reflect(v1[i])) && Same(n0[i],Reflect(n1[i])) && Same(t0[i],Reflect(t1[i])), "all shape vectors involution");
                }
            }
        }
    }
}
