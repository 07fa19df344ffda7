/*
 * Computes a bounded rotation that bends a weapon visual so the left-hand (offhand) point lands on
 * the straight shaft, and manages a duplicate renderer that shows that bent pose. Calculate works
 * in item-local space and blends the correction by a proximity weight. CrystalWeaponVisualLease
 * checks the source mesh and effect children when it is built, then clones the renderer into a
 * hidden child. Apply hides the original and moves the clone and effects by one rigid transform.
 * Restore puts them back, and Clear also destroys the clone.
 */
using System;
using UnityEngine;

namespace LanmeVio
{
    // Optional right-side Crystal visual only. The native equip keeps the
    // renderer, materials and attachment; the visual is rotated by a bounded
    // correction so the offhand meets the straight shaft.
    public static class ZalriroCrystalGripMath
    {
        public const float ShaftAxisX = -0.004408273f;
        public const float ShaftTop = 0.8115f;
        public const float ShaftBottom = -0.1539070f;

        public static Quaternion Calculate(Matrix4x4 item, Vector3 nativeRight,
                                           Vector3 fittedRight, Vector3 nativeLeft, Vector3 fittedLeft,
                                           out float weight, out float tilt)
        {
            weight = 0f;
            tilt = 0f;
            // Dropping the translation keeps only the item's linear part, so the inverse maps
            // world offsets into item axes.
            item.SetColumn(3, new Vector4(0f, 0f, 0f, 1f));
            Vector3 l = item.inverse.MultiplyVector(nativeLeft);
            Vector3 r = item.inverse.MultiplyVector(nativeRight);
            // The distance in the local xy-plane from the line x = ShaftAxisX, y = 0, along which
            // the shaft runs in z.
            float lateral = new Vector2(l.x - ShaftAxisX, l.y).magnitude;
            // Each Smooth argument is 0 at the edge of the zone and 1 inside it: lateral 0.065
            // gives 0 and 0.04 gives 1, so lateral 0.05 passes 0.6. Height ramps from z 0.03 to
            // 0.07, and again below ShaftTop over 0.05.
            weight = ZalriroGripMath.Smooth((0.065f - lateral) / 0.025f) *
                     ZalriroGripMath.Smooth((l.z - 0.03f) / 0.04f) *
                     ZalriroGripMath.Smooth((ShaftTop - l.z) / 0.05f);
            // Outside the zone no correction is made, and tilt stays 0.
            if (weight <= 0f) return Quaternion.identity;
            // The fitted hand span is the length the corrected local offset must keep.
            float distance = (fittedLeft - fittedRight).magnitude;
            float dx = l.x - r.x, dy = l.y - r.y;
            // The local x and y of the offset are kept, and z is solved so the offset's length
            // equals the span. For example, distance 0.5 and dx 0.3, dy 0 give 0.16, so z is r.z ±
            // 0.4.
            float discriminant = distance * distance - dx * dx - dy * dy;
            if (discriminant <= 0f)
                throw new InvalidOperationException("Crystal offhand span cannot fit a rigid visual");
            // The left hand stays on the same side of the right hand along z. Mathf.Sign returns 1
            // for zero.
            float z = r.z + Mathf.Sign(l.z - r.z) * Mathf.Sqrt(discriminant);
            if (z < ShaftBottom || z > ShaftTop)
                throw new InvalidOperationException("Crystal offhand leaves the measured straight shaft");
            // The rebuilt local offset is mapped back to world directions and turned onto the
            // fitted hand direction.
            Quaternion full = Quaternion.FromToRotation(item.MultiplyVector(
                new Vector3(dx, dy, z - r.z)), fittedLeft - fittedRight);
            tilt = Quaternion.Angle(Quaternion.identity, full);
            if (float.IsNaN(tilt) || tilt > 15f)
                throw new InvalidOperationException("Crystal visual correction exceeds the retained 15 degree bound");
            // The correction is scaled by weight, so weight 0.5 turns a 10° full tilt into 5°.
            return Quaternion.Slerp(Quaternion.identity, full, weight);
        }
    }

    // This optional visual uses a copy of the mesh renderer with the original's
    // property block and records original effect local transforms, so
    // restoration puts the effects back where they were.
    public sealed class CrystalWeaponVisualLease
    {
        public readonly MeshRenderer Original;
        public readonly GameObject Visual;
        readonly bool originalEnabled;
        bool applied;
        /// <summary>
        /// Hashes the first `bytes` bytes of the array as SHA-256, giving uppercase hex with the
        /// dashes removed.
        /// </summary>
        static string Hash(Array data, int bytes)
        {
            byte[] compact = new byte[bytes];
            Buffer.BlockCopy(data, 0, compact, 0, bytes);
            using (System.Security.Cryptography.SHA256 hash = System.Security.Cryptography.SHA256.Create())
            {
                return BitConverter.ToString(hash.ComputeHash(compact)).Replace("-", "");
            }
        }
        /// <summary>
        /// Flattens x, y, z per vertex into floats, so each vertex takes 12 bytes of the hashed
        /// input.
        /// </summary>
        static string VertexHash(Vector3[] vertices)
        {
            float[] raw = new float[vertices.Length * 3];
            for (int i = 0; i < vertices.Length; i++)
            {
                raw[i * 3] = vertices[i].x;
                raw[i * 3 + 1] = vertices[i].y;
                raw[i * 3 + 2] = vertices[i].z;
            }
            return Hash(raw, raw.Length * 4);
        }
        sealed class EffectPose
        {
            public Transform Transform;
            public Vector3 Position;
            public Quaternion Rotation;
        }
        readonly System.Collections.Generic.List<EffectPose> effects =
            new System.Collections.Generic.List<EffectPose>();
        /// <summary>
        /// Throws before anything is created unless the "default" child, its mesh contents and the
        /// four effect children all match. A failed check leaves the root untouched.
        /// </summary>
        public CrystalWeaponVisualLease(GameObject root)
        {
            Transform hitbox = root.transform.Find("default");
            MeshFilter filter = hitbox ? hitbox.GetComponent<MeshFilter>() : null;
            Original = hitbox ? hitbox.GetComponent<MeshRenderer>() : null;
            if (!Original || !filter || !filter.sharedMesh ||
                root.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length != 0)
                throw new InvalidOperationException("Verified Crystal visual is absent");
            Mesh mesh = filter.sharedMesh;
            if (!mesh.isReadable)
                throw new InvalidOperationException("Crystal source mesh is not CPU-readable; original weapon retained");
            if (mesh.vertexCount != 1110 ||
                VertexHash(mesh.vertices) != "6C72051F7476C62CD5047CEFA768AC038C9BBE52FA605BA58D47A8EC2E75D2C4")
                throw new InvalidOperationException("Crystal source vertex contract changed");
            int[] triangles = mesh.triangles;
            if (Hash(triangles, triangles.Length * 4) != "A18088D791CFBA5F1C224C322B3D6466BD2E9A839C743C13C740CBC6CC814DD0")
                throw new InvalidOperationException("Crystal source triangle contract changed");
            // Effects must carry no colliders or rigidbodies, so moving them in Apply changes only
            // visuals.
            foreach (string name in new[] { "UpgraderGlow", "equiped", "Point Light", "flare" })
            {
                Transform effect = root.transform.Find(name);
                if (!effect || effect.GetComponentsInChildren<Collider>(true).Length != 0 ||
                    effect.GetComponentsInChildren<Rigidbody>(true).Length != 0)
                    throw new InvalidOperationException("Crystal effects ownership contract changed: " + name);
                effects.Add(new EffectPose { Transform = effect });
            }
            // Saved so Restore returns the original renderer to its state before the lease, not
            // simply to enabled.
            originalEnabled = Original.enabled;
            Visual = new GameObject("NH_Zalriro_Crystal_Visual_Grip");
            // Passing false keeps the new object's identity local pose under the source renderer's
            // transform.
            Visual.transform.SetParent(hitbox, false);
            Visual.layer = hitbox.gameObject.layer;
            Visual.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = Visual.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = Original.sharedMaterials;
            renderer.shadowCastingMode = Original.shadowCastingMode;
            renderer.receiveShadows = Original.receiveShadows;
            renderer.lightProbeUsage = Original.lightProbeUsage;
            renderer.reflectionProbeUsage = Original.reflectionProbeUsage;
            // Per-renderer overrides are copied so the clone looks like the original.
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            Original.GetPropertyBlock(block);
            renderer.SetPropertyBlock(block);
            Visual.SetActive(false);
        }
        /// <summary>
        /// Maps any world point p to origin + fittedPrimary + delta·(p − origin − nativePrimary).
        /// With an identity delta, this shifts everything by fittedPrimary − nativePrimary.
        /// </summary>
        public void Apply(Vector3 origin, Vector3 nativePrimary,
                          Vector3 fittedPrimary, Quaternion delta)
        {
            if (!Original || !Visual) return;
            Original.enabled = false;
            Visual.transform.SetPositionAndRotation(origin + fittedPrimary +
                delta * (Original.transform.position - origin - nativePrimary),
                delta * Original.transform.rotation);
            foreach (EffectPose pose in effects)
            {
                if (!pose.Transform) continue;
                // Local poses are saved just before each move, so every call overwrites the saved
                // values with the current ones.
                pose.Position = pose.Transform.localPosition;
                pose.Rotation = pose.Transform.localRotation;
                pose.Transform.SetPositionAndRotation(origin + fittedPrimary +
                    delta * (pose.Transform.position - origin - nativePrimary),
                    delta * pose.Transform.rotation);
            }
            applied = true;
            Visual.SetActive(true);
        }
        public void Restore()
        {
            if (Original) Original.enabled = originalEnabled;
            if (Visual) Visual.SetActive(false);
            // Effect poses are written back only after an Apply, so Restore before any Apply
            // leaves the effects alone.
            if (applied)
            {
                foreach (EffectPose pose in effects)
                {
                    if (!pose.Transform) continue;
                    pose.Transform.localPosition = pose.Position;
                    pose.Transform.localRotation = pose.Rotation;
                }
                applied = false;
            }
        }
        public void Clear()
        {
            // Restore runs first so effects and the original renderer are put back before the
            // clone is destroyed at the end of the frame.
            Restore();
            if (Visual) UnityEngine.Object.Destroy(Visual);
        }
    }
}
