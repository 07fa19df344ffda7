// The clearance tables are measured from the avatar's art, which the repository does not hold:
// these are blank tables of the measured sizes. No pose comes within SupportRadius of an all-zero
// sample, so every clearance shape stays at zero.
using System;
using System.Linq;

namespace LanmeVio
{
    public sealed partial class ZalriroV5ClothClearance
    {
        static ZalriroV5ClothClearance()
        {
            // The hips, the lower spine and the legs, whose rotations shape the cloth; eight bones of nine values fill
            // the 72 features.
            Bones = new[] { "Hips","Spine","LeftUpLeg","LeftLeg","LeftFoot","RightUpLeg","RightLeg","RightFoot" }.Select(n => Array.IndexOf(ZalriroV5MotionData.Names, n)).ToArray();
            Features = new double[Samples * Width];
            Weights = new double[Samples * Fields];
        }
    }
}
