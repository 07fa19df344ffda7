/*
 * Drives 123 cloth blend shapes on a skinned mesh from the current pose. The constructor looks up
 * each shape's index by name once. Each Tick packs the polar rotations of eight bones into a
 * 72-value vector and finds the three closest of 144 stored sample vectors. It then blends those
 * samples' per-shape weights using inverse-distance weights that fade out with distance. Tick
 * reads the static Bones, Features and Weights tables, writes every shape weight, and records the
 * nearest sample's distance in LastNearestDistance.
 */
using System;
using UnityEngine;

namespace LanmeVio
{
    public sealed partial class ZalriroV5ClothClearance
    {
        private static readonly int[] Bones;
        /// <summary>
        /// Sample pose vectors stored row-major, so sample s occupies entries s*Width through
        /// s*Width+Width-1.
        /// </summary>
        private static readonly double[] Features;
        /// <summary>
        /// Per-sample shape weights stored row-major, where entry s*Fields+f is shape f's fraction
        /// for sample s.
        /// </summary>
        private static readonly double[] Weights;
        private readonly SkinnedMeshRenderer renderer;
        private readonly int[] shapes;
        private const int Samples = 144;
        private const int Fields = 123;
        private const int Width = 72;
        /// <summary>
        /// The blend fades to zero when the nearest sample is this far away, and stays at full
        /// strength at a distance of 0.2 or less.
        /// </summary>
        private const double SupportRadius = 0.4;
        public double LastNearestDistance { get; private set; }
        public ZalriroV5ClothClearance(SkinnedMeshRenderer r)
        {
            renderer = r; shapes = new int[Fields];
            string[] names = { "Cloth_Local_Clearance_001","Cloth_Local_Clearance_002","Cloth_Local_Clearance_003","Cloth_Local_Clearance_004","Cloth_Local_Clearance_005","Cloth_Local_Clearance_006","Cloth_Local_Clearance_007","Cloth_Local_Clearance_008","Cloth_Local_Clearance_009","Cloth_Local_Clearance_010","Cloth_Local_Clearance_011","Cloth_Local_Clearance_012","Cloth_Local_Clearance_013","Cloth_Local_Clearance_014","Cloth_Local_Clearance_015","Cloth_Local_Clearance_016","Cloth_Local_Clearance_017","Cloth_Local_Clearance_018","Cloth_Local_Clearance_019","Cloth_Local_Clearance_020","Cloth_Local_Clearance_021","Cloth_Local_Clearance_022","Cloth_Local_Clearance_023","Cloth_Local_Clearance_024","Cloth_Local_Clearance_025","Cloth_Local_Clearance_026","Cloth_Local_Clearance_027","Cloth_Local_Clearance_028","Cloth_Local_Clearance_029","Cloth_Local_Clearance_030","Cloth_Local_Clearance_031","Cloth_Local_Clearance_032","Cloth_Local_Clearance_033","Cloth_Local_Clearance_034","Cloth_Local_Clearance_035","Cloth_Local_Clearance_036","Cloth_Local_Clearance_037","Cloth_Local_Clearance_038","Cloth_Local_Clearance_039","Cloth_Local_Clearance_040","Cloth_Local_Clearance_041","Cloth_Local_Clearance_042","Cloth_Local_Clearance_043","Cloth_Local_Clearance_044","Cloth_Local_Clearance_045","Cloth_Local_Clearance_046","Cloth_Local_Clearance_047","Cloth_Local_Clearance_048","Cloth_Local_Clearance_049","Cloth_Local_Clearance_050","Cloth_Local_Clearance_051","Cloth_Local_Clearance_052","Cloth_Local_Clearance_053","Cloth_Local_Clearance_054","Cloth_Local_Clearance_055","Cloth_Local_Clearance_056","Cloth_Local_Clearance_057","Cloth_Local_Clearance_058","Cloth_Local_Clearance_059","Cloth_Local_Clearance_060","Cloth_Local_Clearance_061","Cloth_Local_Clearance_062","Cloth_Local_Clearance_063","Cloth_Local_Clearance_064","Cloth_Local_Clearance_065","Cloth_Local_Clearance_066","Cloth_Local_Clearance_067","Cloth_Local_Clearance_068","Cloth_Local_Clearance_069","Cloth_Local_Clearance_070","Cloth_Local_Clearance_071","Cloth_Local_Clearance_072","Cloth_Local_Clearance_073","Cloth_Local_Clearance_074","Cloth_Local_Clearance_075","Cloth_Local_Clearance_076","Cloth_Local_Clearance_077","Cloth_Local_Clearance_078","Cloth_Local_Clearance_079","Cloth_Local_Clearance_080","Cloth_Local_Clearance_081","Cloth_Local_Clearance_082","Cloth_Local_Clearance_083","Cloth_Local_Clearance_084","Cloth_Local_Clearance_085","Cloth_Local_Clearance_086","Cloth_Local_Clearance_087","Cloth_Local_Clearance_088","Cloth_Local_Clearance_089","Cloth_Local_Clearance_090","Cloth_Local_Clearance_091","Cloth_Local_Clearance_092","Cloth_Local_Clearance_093","Cloth_Local_Clearance_094","Cloth_Local_Clearance_095","Cloth_Local_Clearance_096","Cloth_Local_Clearance_097","Cloth_Local_Clearance_098","Cloth_Local_Clearance_099","Cloth_Local_Clearance_100","Cloth_Local_Clearance_101","Cloth_Local_Clearance_102","Cloth_Local_Clearance_103","Cloth_Local_Clearance_104","Cloth_Local_Clearance_105","Cloth_Local_Clearance_106","Cloth_Local_Clearance_107","Cloth_Local_Clearance_108","Cloth_Local_Clearance_109","Cloth_Local_Clearance_110","Cloth_Local_Clearance_111","Cloth_Local_Clearance_112","Cloth_Local_Clearance_113","Cloth_Local_Clearance_114","Cloth_Local_Clearance_115","Cloth_Local_Clearance_116","Cloth_Local_Clearance_117","Cloth_Local_Clearance_118","Cloth_Local_Clearance_119","Cloth_Local_Clearance_120","Cloth_Local_Clearance_121","Cloth_Local_Clearance_122","Cloth_Local_Clearance_123" };
            // Indices are looked up once so Tick can set weights by index. A missing name fails
            // construction instead of leaving a -1 index for SetBlendShapeWeight.
            for (int f = 0; f < Fields; ++f) { shapes[f] = r.sharedMesh.GetBlendShapeIndex(names[f]); if (shapes[f]<0) throw new InvalidOperationException("Cloth clearance shape missing "+names[f]); }
        }
        public void Tick(PoseMatrix[] local)
        {
            double[] body=new double[Width];
            // Eight bones contribute nine values each, which fills Width exactly (8 × 9 = 72), so
            // local must be indexable by each of Bones[0..7].
            for(int c=0;c<8;++c) System.Array.Copy(local[Bones[c]].PolarRotation(),0,body,c*9,9);
            const double Eps=1.0e-8;
            // These arrays hold the three smallest squared distances in ascending order, with the
            // matching sample ids.
            int[] ids=new[]{-1,-1,-1}; double[] distances=new[]{double.PositiveInfinity,double.PositiveInfinity,double.PositiveInfinity};
            for(int s=0;s<Samples;++s)
            {
                double d=0; for(int f=0;f<Width;++f){ double t=body[f]-Features[s*Width+f]; d+=t*t; }
                // Worse entries shift down one slot and d takes the first slot it beats. Because
                // the test is strict, an earlier sample keeps its slot on a tie.
                for(int k=0;k<3;++k) if(d<distances[k])
                {
                    for(int m=2;m>k;--m){ distances[m]=distances[m-1]; ids[m]=ids[m-1]; }
                    distances[k]=d; ids[k]=s; break;
                }
            }
            LastNearestDistance=Math.Sqrt(distances[0]);
            double[] raw=new double[3];
            // The distances are squared, so this case covers a true distance below 1e-4. It gives
            // the nearest sample full weight and avoids dividing by a near-zero value below.
            if(distances[0]<Eps) raw[0]=1;
            else if(LastNearestDistance<SupportRadius)
            {
                // The distances are already squared, so each weight is 1/distance⁴ and closer
                // samples dominate sharply.
                double sum=0; for(int k=0;k<3;++k){ raw[k]=1/(distances[k]*distances[k]); sum+=raw[k]; }
                // The fade ramps linearly from 1 at distance 0.2 to 0 at 0.4 and is then smoothed.
                // For example, distance 0.25 gives 0.75, and the smoothing step turns that into
                // 0.5625 × 1.5 = 0.84375.
                double fade=Math.Max(0,Math.Min(1,(SupportRadius-LastNearestDistance)/(SupportRadius-0.2)));
                fade=fade*fade*(3-2*fade);
                // After normalizing, the three weights sum to fade.
                for(int k=0;k<3;++k) raw[k]=raw[k]/sum*fade;
            }
            // If neither branch ran, raw stays all zero and every shape is set to 0.
            for(int f=0;f<Fields;++f)
            {
                double y=0;
                for(int k=0;k<3;++k) if(ids[k]>=0)
                {
                    y+=raw[k]*Weights[ids[k]*Fields+f];
                }
                // Rejects NaN and values outside 0–1, allowing a small rounding margin above 1.
                // Shapes earlier in this loop have already been written when it throws.
                if(y<0||y>1.0000001||double.IsNaN(y)) throw new InvalidOperationException("Invalid clothing clearance coefficient");
                // The 0–1 fraction is scaled by 100 to give the blend shape weight.
                renderer.SetBlendShapeWeight(shapes[f],(float)(y*100));
            }
        }
    }
}
