// The clearance tables are measured from the avatar's art, which the repository does not hold:
// these are blank tables of the measured sizes. No pose comes within SupportRadius of an all-zero
// sample, so every clearance shape stays at zero.
namespace LanmeVio
{
    public sealed partial class ZalriroV5ClothClearance
    {
        static ZalriroV5ClothClearance()
        {
            // The hips, the lower spine and the legs, whose rotations shape the cloth; eight bones of nine values fill
            // the 72 features.
            Bones = ZalriroV5MotionData.Indices("Hips","Spine","LeftUpLeg","LeftLeg","LeftFoot","RightUpLeg","RightLeg","RightFoot");
            Features = new double[Samples * Width];
            Weights = new double[Samples * Fields];
        }
    }
}
