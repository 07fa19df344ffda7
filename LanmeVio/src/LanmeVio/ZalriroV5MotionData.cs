// The measured motion tables come from the avatar's art, which is not in the repository. This is
// their plainest working form: identity rests and gains, no calibration, nothing controlled, no
// stored centres and the registration at the player's origin, so the fitted skeleton follows the
// native pose one to one.
using System;
using System.Linq;

namespace LanmeVio
{
    public static class ZalriroV5MotionData
    {
        /// <summary>
        /// The Native53 palette in the order of ZalriroWolfCloakContract's SourceNames; every table
        /// below is indexed in this order, and index 6 (Jaw) is held at its fitted rest.
        /// </summary>
        public static readonly string[] Names = {"Hips","Spine","Spine1","Spine2","Neck","Head","Jaw","LeftShoulder","LeftArm","LeftForeArm","LeftHand","LeftHandThumb1","LeftHandThumb2","LeftHandThumb3","LeftHandIndex1","LeftHandIndex2","LeftHandIndex3","LeftHandMiddle1","LeftHandMiddle2","LeftHandMiddle3","LeftHandRing1","LeftHandRing2","LeftHandRing3","LeftHandPinky1","LeftHandPinky2","LeftHandPinky3","RightShoulder","RightArm","RightForeArm","RightHand","RightHandThumb1","RightHandThumb2","RightHandThumb3","RightHandIndex1","RightHandIndex2","RightHandIndex3","RightHandMiddle1","RightHandMiddle2","RightHandMiddle3","RightHandRing1","RightHandRing2","RightHandRing3","RightHandPinky1","RightHandPinky2","RightHandPinky3","LeftUpLeg","LeftLeg","LeftFoot","LeftToeBase","RightUpLeg","RightLeg","RightFoot","RightToeBase"};
        /// <summary>
        /// Hips→Spine→Spine1→Spine2→Neck→Head→Jaw; Spine2→Shoulder→Arm→ForeArm→Hand→finger 1→2→3 on
        /// each side; Hips→UpLeg→Leg→Foot→ToeBase on each side. Each parent precedes its child,
        /// because ZalriroV5PoseMath chains world poses in index order.
        /// </summary>
        public static readonly int[] Parents = {-1,0,1,2,3,4,5, 3,7,8,9, 10,11,12, 10,14,15, 10,17,18, 10,20,21, 10,23,24, 3,26,27,28, 29,30,31, 29,33,34, 29,36,37, 29,39,40, 29,42,43, 0,45,46,47, 0,49,50,51};
        // 53 row-major 4x4 local matrices with the translation in column 3, and 53 row-major 3x3
        // blocks.
        public static readonly double[] NativeRestLocal = Identities(4), FittedRestLocal = Identities(4);
        public static readonly double[] TranslationGain = Identities(3), UpperFrameCalibration = Identities(3);
        public static readonly bool[] HasCalibration = new bool[53], Controlled = new bool[53];
        // Basis divides the centre table by the feature length, so each set names at least one
        // bone; with no stored centres both bases come out empty.
        public static readonly int[] UpperFeatureBones = Indices("Spine","Spine1","Spine2","Neck","LeftShoulder","LeftArm","RightShoulder","RightArm");
        public static readonly int[] LowerFeatureBones = Indices("Hips","LeftUpLeg","LeftLeg","LeftFoot","RightUpLeg","RightLeg","RightFoot");
        public static readonly double[] UpperCenters = new double[0], LowerCenters = new double[0];
        public static readonly double[] PlayerRegistration = new double[3];
        static double[] Identities(int size){ var a=new double[53*size*size]; for(int bone=0;bone<53;bone++)for(int i=0;i<size;i++)a[(bone*size+i)*size+i]=1; return a; }
        // Names is declared first, so it is already set when these initializers run.
        internal static int[] Indices(params string[] names){ return names.Select(n=>Array.IndexOf(Names,n)).ToArray(); }
    }
}
