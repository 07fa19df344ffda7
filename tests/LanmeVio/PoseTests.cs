/*
 * Tests the fitted pose path on a 53-bone skeleton. ZalriroV5FittedPoseDriver copies native local
 * poses onto fitted bones, and ZalriroV5PoseMath chains local matrices into world ones and weights
 * feature centres. ZalriroV5ClothClearance drives pants blend shapes from sample tables. Posed
 * gives each bone a distinct local transform, Locals turns those into PoseMatrix values, and Rest
 * gives all-identity poses. The clearance test writes into private static tables through
 * reflection and clears them in finally, so other tests see zeros.
 */
using System;
using System.Linq;
using System.Reflection;
using LanmeVio;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class PoseTests : HostTest
{
    /// <summary>A Native53 skeleton below parent with every bone turned and shifted, one of them scaled.</summary>
    static Transform[] Posed(Transform parent)
    {
        Transform[] bones = Build.Skeleton(parent);
        for (int i = 0; i < 53; i++)
        {
            // Rotations and positions differ from bone to bone, so a swapped or skipped bone shows
            // up in the checks.
            bones[i].localRotation = Quaternion.Euler(i, 2 * i % 40, -0.5f * i);
            bones[i].localPosition = new Vector3(0.01f * (i % 5), 0.1f, 0.02f);
        }
        // One non-uniform scale means that copying scale is checked too.
        bones[8].localScale = new Vector3(1f, 1.2f, 1f);
        return bones;
    }

    static PoseMatrix[] Locals(Transform[] bones)
    {
        return bones.Select(b =>
        {
            Matrix4x4 m = Matrix4x4.TRS(b.localPosition, b.localRotation, b.localScale);
            // The layout is row-major: k / 4 is the row and k % 4 the column of Unity's indexer,
            // so m[0,3] lands at index 3.
            return new PoseMatrix(Enumerable.Range(0, 16).Select(k => (double)m[k / 4, k % 4]).ToArray());
        }).ToArray();
    }

    static PoseMatrix[] Rest() { return Enumerable.Range(0, 53).Select(i => PoseMatrix.Identity()).ToArray(); }

    [Fact]
    public void DriverCarriesTheNativePoseOntoTheFittedBones()
    {
        Transform player = Build.Player(false).transform;
        GameObject wrapper = Build.Child(player.gameObject, "Visual");
        // The driver reads this wrapper scale back as NativeWrapperScale.
        wrapper.transform.localScale = new Vector3(1.1f, 1.1f, 1.1f);
        Transform[] native = Posed(wrapper.transform);
        GameObject fittedRoot = Build.Child(player.gameObject, "ZalriroV5_Body");
        Transform[] fitted = Build.Skeleton(fittedRoot.transform);
        var body = Build.Child(fittedRoot, "Body").AddComponent<SkinnedMeshRenderer>();
        body.bones = fitted;
        body.rootBone = fitted[0];
        var cloth = Build.Child(fittedRoot, "Pants").AddComponent<SkinnedMeshRenderer>();
        cloth.rootBone = fitted[0];

        var driver = new ZalriroV5FittedPoseDriver(player, wrapper.transform, native, fittedRoot.transform, body, cloth, null, null);
        driver.Tick();
        driver.Tick();
        Assert.Equal(2, driver.SuccessfulTicks);
        Assert.Equal(wrapper.transform.localScale, driver.NativeWrapperScale);
        for (int i = 0; i < 53; i++)
        {
            string name = ZalriroV5MotionData.Names[i];
            Assert.True((fitted[i].localPosition - native[i].localPosition).magnitude < 1e-5f, name);
            Assert.True((fitted[i].localScale - native[i].localScale).magnitude < 1e-5f, name);
            // Bone 6 stays at identity on the fitted side; every other bone takes the native
            // rotation.
            Quaternion expected = i == 6 ? Quaternion.identity : native[i].localRotation;
            Assert.True(Quaternion.Angle(expected, fitted[i].localRotation) < 0.01f, name);
        }

        // With a native bone gone, Tick throws and the success count stays at 2.
        Object.DestroyImmediate(native[20].gameObject);
        Assert.Throws<InvalidOperationException>(() => driver.Tick());
        Assert.Equal(2, driver.SuccessfulTicks);
    }

    [Fact]
    public void PoseMathChainsWorldPosesAndRefusesAReflection()
    {
        Transform[] bones = Posed(new GameObject("Root").transform);
        var math = new ZalriroV5PoseMath();
        PoseResult result = math.Evaluate(Locals(bones));
        for (int i = 0; i < 53; i++)
        {
            PoseMatrix w = result.World[i];
            // The translation column of each world matrix equals Unity's world position, so the
            // chain matches the transform hierarchy.
            Assert.True((bones[i].position - new Vector3((float)w[0, 3], (float)w[1, 3], (float)w[2, 3])).magnitude < 1e-5f, ZalriroV5MotionData.Names[i]);
        }

        PoseMatrix[] reflected = Locals(bones);
        // Post-multiplying by diag(-1, 1, 1, 1) flips x and makes the determinant negative.
        reflected[12] = reflected[12] * new PoseMatrix(new double[] { -1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });
        Assert.Throws<InvalidOperationException>(() => math.Evaluate(reflected));
    }

    [Fact]
    public void BasisWeighsTheGivenCentresByDistance()
    {
        var math = new ZalriroV5PoseMath();
        int[] bones = { 1 };
        PoseMatrix[] local = Rest();
        // support 0.7, core 0.2, neutral 0.5: a feature length of 0.25 gives a blend of 0.5
        double[] Basis(params double[][] centres) { return math.Basis(local, bones, centres.SelectMany(c => c).ToArray(), 0.7, 0.2, 0.5, 1e-12, 2.0); }
        // Returns a copy of q with component k moved by d, giving a centre at distance |d|.
        double[] At(double[] q, int k, double d) { var c = (double[])q.Clone(); c[k] += d; return c; }

        double[] rest = math.Features(local, bones);
        // At rest every weight is 0, even for a centre equal to the features.
        Assert.All(Basis(rest, At(rest, 3, 0.1)), w => Assert.Equal(0.0, w));

        // A 0.25 radian turn about z on bone 1.
        local[1] = new PoseMatrix(new[] { Math.Cos(0.25), -Math.Sin(0.25), 0, 0, Math.Sin(0.25), Math.Cos(0.25), 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });
        double[] q = math.Features(local, bones);
        // The centre at distance 0 takes the whole 0.5 blend; the one 0.5 away gets nothing.
        double[] y = Basis(At(q, 3, 0.5), q);
        Assert.Equal(0.0, y[0]);
        Assert.Equal(0.5, y[1], 12);
        // The centres are 0.7 and 1.0 away, none inside the 0.7 support, so every weight is 0.
        Assert.All(Basis(At(q, 3, 0.7), At(q, 4, 1.0)), w => Assert.Equal(0.0, w));
        // Centres 0.1 and 0.5 away share the full 0.5 blend, with more going to the nearer one.
        y = Basis(At(q, 3, 0.1), At(q, 4, 0.5));
        Assert.Equal(0.5, y.Sum(), 12);
        Assert.True(y[0] > y[1] && y[1] > 0);
        Assert.InRange(Basis(At(q, 3, 0.3), At(q, 4, 0.5)).Sum(), 0.01, 0.49); // no centre within core: less than the blend
    }

    /// <summary>
    /// Reads a private static array; the reference is the class's own array, so writes change what
    /// Tick uses.
    /// </summary>
    static double[] Table(string name)
    {
        return (double[])typeof(ZalriroV5ClothClearance).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    }

    [Fact]
    public void ClearanceTakesTheNearestSampleAndFadesWithDistance()
    {
        Mesh mesh = Build.Mesh(3, 3);
        // Adds 123 frames, one per clearance shape, each at weight 100.
        for (int f = 1; f <= 123; f++) mesh.AddBlendShapeFrame("Cloth_Local_Clearance_" + f.ToString("000"), 100f, new Vector3[3], null, null);
        var pants = new GameObject("Pants").AddComponent<SkinnedMeshRenderer>();
        pants.sharedMesh = mesh;
        var clearance = new ZalriroV5ClothClearance(pants);
        double[] features = Table("Features"), weights = Table("Weights");
        PoseMatrix[] rest = Rest();
        try
        {
            for (int i = 0; i < features.Length; i++) features[i] = 100; // every other sample far away
            // The 72 values form eight 3×3 blocks; k % 9 % 4 == 0 picks indices 0, 4 and 8 of each
            // block, the identity's diagonal.
            for (int k = 0; k < 72; k++) features[5 * 72 + k] = k % 9 % 4 == 0 ? 1 : 0; // sample 5: identity rotations
            for (int f = 0; f < 123; f++) weights[5 * 123 + f] = f / 122.0;
            // The share is full up to 0.2, half at 0.3 and none at 0.4. For example, frame 61 at
            // 0.3 gives 61/122 × 0.5 × 100 = 25.
            foreach (var (distance, share) in new[] { (0.0, 1.0), (0.2, 1.0), (0.3, 0.5), (0.4, 0.0) })
            {
                features[5 * 72 + 1] = distance;
                clearance.Tick(rest);
                for (int f = 0; f < 123; f++) Assert.Equal(f / 122.0 * share * 100, pants.GetBlendShapeWeight(f), 3);
            }

            features[5 * 72 + 1] = 0;
            // A sample weight of 1.5 makes Tick throw.
            weights[5 * 123 + 7] = 1.5;
            Assert.Throws<InvalidOperationException>(() => clearance.Tick(rest));
        }
        finally
        {
            Array.Clear(features);
            Array.Clear(weights);
        }
    }
}
