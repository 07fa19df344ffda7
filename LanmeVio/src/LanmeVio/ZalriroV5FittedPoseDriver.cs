using System;
using System.Collections.Generic;
using UnityEngine;

namespace LanmeVio
{
    /// <summary>
    /// Each Tick reads the native Native53 local poses, maps them through one ZalriroV5PoseMath and
    /// writes the result onto the fitted body's bones of the same names.
    /// </summary>
    public sealed class ZalriroV5FittedPoseDriver
    {
        private readonly Transform nativeWrapper;
        private readonly Transform[] targets, fitted = new Transform[53];
        private readonly ZalriroV5PoseMath math = new ZalriroV5PoseMath();
        public PoseMatrix[] LastAuthorLocal { get; private set; }
        public int SuccessfulTicks { get; private set; }
        public Vector3 NativeWrapperScale { get; private set; }
        public ZalriroV5FittedPoseDriver(Transform player, Transform nativeWrapper, Transform[] targets, Transform fittedRoot,
            SkinnedMeshRenderer fittedBody, SkinnedMeshRenderer cloth, Action<string> trace, Action<Exception> fault)
        {
            if (!player || !nativeWrapper || targets == null || targets.Length != 53 || !fittedRoot || !fittedBody || !cloth)
                throw new ArgumentException("Native and fitted pose references are required");
            // The native skeleton read here must be this player's own.
            if (!nativeWrapper.IsChildOf(player)) throw new InvalidOperationException("Native wrapper is not under the player");
            var palette = new Dictionary<string, Transform>(StringComparer.Ordinal);
            foreach (var bone in fittedBody.bones) { if (!bone || palette.ContainsKey(bone.name)) throw new InvalidOperationException("Missing/ambiguous fitted bone"); palette.Add(bone.name, bone); }
            for (int i = 0; i < 53; ++i)
            {
                string name = ZalriroV5MotionData.Names[i];
                // The pose tables are indexed in Names order, so the targets must come in that order.
                if (!targets[i] || targets[i].name != name) throw new InvalidOperationException("Native53 target order differs at " + name);
                // Only bones of the fitted copy may be written, never the native skeleton.
                if (!palette.TryGetValue(name, out fitted[i]) || !fitted[i].IsChildOf(fittedRoot)) throw new InvalidOperationException("Fitted bone unavailable " + name);
            }
            // The cloth was rebound onto the fitted skeleton, so it follows the bones driven here.
            if (cloth.rootBone != fittedBody.rootBone) throw new InvalidOperationException("Cloth is not bound to the fitted skeleton");
            this.nativeWrapper = nativeWrapper; this.targets = (Transform[])targets.Clone();
        }
        public void Tick()
        {
            // Unity's overloaded equality also catches bones destroyed elsewhere.
            if (!nativeWrapper) throw new InvalidOperationException("Native wrapper destroyed");
            var source = new PoseMatrix[53];
            for (int i = 0; i < 53; ++i)
            {
                Transform t = targets[i];
                if (!t || !fitted[i]) throw new InvalidOperationException("Native53 bone destroyed " + ZalriroV5MotionData.Names[i]);
                Matrix4x4 m = Matrix4x4.TRS(t.localPosition, t.localRotation, t.localScale);
                // Unity's m[row, column] copied row by row gives the row-major layout with the
                // translation in column 3.
                var a = new double[16]; for (int k = 0; k < 16; ++k) a[k] = Finite(m[k / 4, k % 4]);
                source[i] = new PoseMatrix(a);
            }
            PoseResult result = math.Evaluate(source);
            var positions = new Vector3[53]; var rotations = new Quaternion[53]; var scales = new Vector3[53];
            // Everything is converted and checked before any bone is written, so a throw leaves the
            // fitted body on the last good pose.
            for (int i = 0; i < 53; ++i)
            {
                PoseMatrix l = result.Local[i];
                double[] q = PoseMatrix.Quaternion(l.PolarRotation()), s = l.ColumnScales();
                positions[i] = new Vector3(Finite(l[0, 3]), Finite(l[1, 3]), Finite(l[2, 3]));
                rotations[i] = new Quaternion(Finite(q[0]), Finite(q[1]), Finite(q[2]), Finite(q[3]));
                scales[i] = new Vector3(Finite(s[0]), Finite(s[1]), Finite(s[2]));
            }
            for (int i = 0; i < 53; ++i) { fitted[i].localPosition = positions[i]; fitted[i].localRotation = rotations[i]; fitted[i].localScale = scales[i]; }
            LastAuthorLocal = result.Local;
            NativeWrapperScale = nativeWrapper.localScale;
            ++SuccessfulTicks;
        }
        /// <summary>
        /// Checks the value as the float that Unity will hold, so a double that overflows float is
        /// refused as well.
        /// </summary>
        private static float Finite(double value) { float f = (float)value; if (float.IsNaN(f) || float.IsInfinity(f)) throw new InvalidOperationException("Nonfinite fitted pose"); return f; }
    }
}
