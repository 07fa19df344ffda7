/*
 * Holds 4x4 row-major pose transforms with 3x3 rotation helpers, and uses them to retarget a
 * 53-bone local pose onto fitted rest transforms. Evaluate maps each source rotation through
 * fittedRest·nativeRestᵀ and rescales translation offsets by a per-bone gain. It accumulates world
 * matrices through Parents, which must list each parent before its child or the parent's world
 * entry is still null. A second pass rebuilds the rotations of controlled bones, keeping proposed
 * translations and column scales. Two weight vectors then compare per-bone feature vectors against
 * stored centers.
 */
using System;

namespace LanmeVio
{
    public sealed class PoseMatrix
    {
        /// <summary>
        /// Row-major storage, element (r,c) at r*4+c; column 3 holds translation, so a parent·local
        /// product gives world transforms.
        /// </summary>
        public readonly double[] A;
        /// <summary>
        /// Cloning keeps later edits through the indexer from reaching the caller's array.
        /// </summary>
        public PoseMatrix(double[] a) { if (a.Length != 16) throw new ArgumentException("Expected 4x4"); A = (double[])a.Clone(); }
        public static PoseMatrix Identity() { return new PoseMatrix(new double[] { 1,0,0,0, 0,1,0,0, 0,0,1,0, 0,0,0,1 }); }
        /// <summary>
        /// Block index is the 16 doubles starting at index*16, e.g. index 2 reads elements 32 to
        /// 47.
        /// </summary>
        public static PoseMatrix Slice(double[] a,int index) { var b = new double[16]; Array.Copy(a,index*16,b,0,16); return new PoseMatrix(b); }
        public double this[int r,int c] { get { return A[r*4+c]; } set { A[r*4+c]=value; } }
        public static PoseMatrix operator*(PoseMatrix a,PoseMatrix b){
            var z=new double[16];
            for(int r=0;r<4;r++)for(int c=0;c<4;c++)for(int k=0;k<4;k++)z[r*4+c]+=a[r,k]*b[k,c];
            return new PoseMatrix(z);
        }
        /// <summary>
        /// Assumes an affine bottom row of 0,0,0,1, which Identity supplies; it inverts the full
        /// 3x3 so scaled bases work, and sets translation to -R⁻¹·t.
        /// </summary>
        public PoseMatrix Inverse(){
            var r=Inv3(RotationPart()); var y=Identity();
            for(int i=0;i<3;i++){ for(int j=0;j<3;j++)y[i,j]=r[i*3+j]; y[i,3]=-r[i*3]*this[0,3]-r[i*3+1]*this[1,3]-r[i*3+2]*this[2,3]; }
            return y;
        }
        public double[] RotationPart(){ return new double[]{A[0],A[1],A[2],A[4],A[5],A[6],A[8],A[9],A[10]}; }
        /// <summary>
        /// Newton polar iteration Q ← (Q + Q⁻ᵀ)/2 strips scale and shear, stopping once no element
        /// moves by 1e-13 or more, within 32 rounds.
        /// </summary>
        public double[] PolarRotation(){
            var q=RotationPart();
            // A non-positive determinant would converge to a reflection or hit a singular inverse,
            // so it is rejected first.
            if(Det3(q)<=0)throw new InvalidOperationException("Pose rotation changed handedness");
            for(int i=0;i<32;i++){ var inv=Transpose3(Inv3(q)); var n=new double[9]; double d=0; for(int j=0;j<9;j++){ n[j]=0.5*(q[j]+inv[j]); d=Math.Max(d,Math.Abs(n[j]-q[j]));} q=n;if(d<1e-13)return q;}
            throw new InvalidOperationException("Polar rotation did not converge");
        }
        /// <summary>
        /// Euclidean length of each basis column, e.g. a column (0,2,0) gives 2.
        /// </summary>
        public double[] ColumnScales(){ var v=new double[3]; for(int c=0;c<3;c++)v[c]=Math.Sqrt(this[0,c]*this[0,c]+this[1,c]*this[1,c]+this[2,c]*this[2,c]); return v; }
        /// <summary>
        /// Scales column j by s[j], the reverse of ColumnScales when r is orthonormal.
        /// </summary>
        public static PoseMatrix FromRotationTranslationScale(double[] r,double[] t,double[] s){
            var y=Identity(); for(int i=0;i<3;i++){ for(int j=0;j<3;j++)y[i,j]=r[i*3+j]*s[j]; y[i,3]=t[i]; } return y;
        }
        public static double Det3(double[] a){ return a[0]*(a[4]*a[8]-a[5]*a[7])-a[1]*(a[3]*a[8]-a[5]*a[6])+a[2]*(a[3]*a[7]-a[4]*a[6]); }
        /// <summary>
        /// Adjugate divided by the determinant; near-zero determinants below 1e-15 throw rather
        /// than blow up.
        /// </summary>
        public static double[] Inv3(double[] a){ double d=Det3(a); if(Math.Abs(d)<1e-15)throw new InvalidOperationException("Singular pose transform"); return new double[]{ (a[4]*a[8]-a[5]*a[7])/d,(a[2]*a[7]-a[1]*a[8])/d,(a[1]*a[5]-a[2]*a[4])/d, (a[5]*a[6]-a[3]*a[8])/d,(a[0]*a[8]-a[2]*a[6])/d,(a[2]*a[3]-a[0]*a[5])/d, (a[3]*a[7]-a[4]*a[6])/d,(a[1]*a[6]-a[0]*a[7])/d,(a[0]*a[4]-a[1]*a[3])/d}; }
        public static double[] Transpose3(double[] a){ return new double[]{a[0],a[3],a[6],a[1],a[4],a[7],a[2],a[5],a[8]}; }
        public static double[] Multiply3(double[] a,double[] b){var z=new double[9];for(int i=0;i<3;i++)for(int j=0;j<3;j++)for(int k=0;k<3;k++)z[i*3+j]+=a[i*3+k]*b[k*3+j];return z;}
        public static double[] Slice3(double[] a,int index){var z=new double[9];Array.Copy(a,index*9,z,0,9);return z;}
        /// <summary>
        /// Branches on the trace or largest diagonal to keep the divisor s large; for the identity,
        /// t=3, s=4, qw=1 and the rest 0.
        /// </summary>
        public static double[] Quaternion(double[] r){
            double qw,qx,qy,qz, t=r[0]+r[4]+r[8]; if(t>0){double s=Math.Sqrt(t+1)*2;qw=.25*s;qx=(r[7]-r[5])/s;qy=(r[2]-r[6])/s;qz=(r[3]-r[1])/s;}
            else if(r[0]>r[4]&&r[0]>r[8]){double s=Math.Sqrt(1+r[0]-r[4]-r[8])*2;qw=(r[7]-r[5])/s;qx=.25*s;qy=(r[1]+r[3])/s;qz=(r[2]+r[6])/s;}
            else if(r[4]>r[8]){double s=Math.Sqrt(1+r[4]-r[0]-r[8])*2;qw=(r[2]-r[6])/s;qx=(r[1]+r[3])/s;qy=.25*s;qz=(r[5]+r[7])/s;}
            else{double s=Math.Sqrt(1+r[8]-r[0]-r[4])*2;qw=(r[3]-r[1])/s;qx=(r[2]+r[6])/s;qy=(r[5]+r[7])/s;qz=.25*s;}
            double length=Math.Sqrt(qx*qx+qy*qy+qz*qz+qw*qw);
            // Flipping to qw ≥ 0 picks one of q and -q, so Features sees angles of at most π.
            double sign=qw<0?-1:1;
            return new double[]{qx/length*sign,qy/length*sign,qz/length*sign,qw/length*sign};
        }
    }
    public sealed class PoseResult { public PoseMatrix[] World,Local; public double[] UpperBasis,LowerBasis; }
    public sealed class ZalriroV5PoseMath
    {
        /// <summary>
        /// Rest transforms and their polar rotations are cached once per instance, indexed by bone.
        /// </summary>
        readonly PoseMatrix[] nativeRest=new PoseMatrix[53], fittedRest=new PoseMatrix[53];
        readonly double[][] nativeRestRot=new double[53][], fittedRestRot=new double[53][];
        public ZalriroV5PoseMath(){for(int i=0;i<53;i++){nativeRest[i]=PoseMatrix.Slice(ZalriroV5MotionData.NativeRestLocal,i);fittedRest[i]=PoseMatrix.Slice(ZalriroV5MotionData.FittedRestLocal,i);nativeRestRot[i]=nativeRest[i].PolarRotation();fittedRestRot[i]=fittedRest[i].PolarRotation();}}
        public PoseResult Evaluate(PoseMatrix[] sourceLocal){
            if(sourceLocal.Length!=53)throw new ArgumentException("Native53 source required");
            var srcW=new PoseMatrix[53]; var nativeW=new PoseMatrix[53]; var proposed=new PoseMatrix[53]; var r=new PoseResult();
            for(int i=0;i<53;i++){
                var s=sourceLocal[i];
                // Source rotation is used raw, not polar, so any source scale carries into the
                // retargeted basis.
                var rot=PoseMatrix.Multiply3(PoseMatrix.Multiply3(fittedRestRot[i],PoseMatrix.Transpose3(nativeRestRot[i])),s.RotationPart());
                // Bone 6 always keeps its fitted rest rotation, whatever the source says.
                if(i==6)rot=fittedRestRot[i];
                var gain=PoseMatrix.Slice3(ZalriroV5MotionData.TranslationGain,i);
                var translation=new double[3];
                // Fitted rest translation plus gain times the source offset from native rest; a
                // source at native rest gives fitted rest translation exactly.
                for(int row=0;row<3;row++){translation[row]=fittedRest[i][row,3];for(int col=0;col<3;col++)translation[row]+=gain[row*3+col]*(s[col,3]-nativeRest[i][col,3]);}
                var localRest=PoseMatrix.Identity();
                for(int row=0;row<3;row++){for(int col=0;col<3;col++)localRest[row,col]=rot[row*3+col];localRest[row,3]=translation[row];}
                int p=ZalriroV5MotionData.Parents[i]; proposed[i]=localRest;
                // srcW accumulates retargeted locals and nativeW the raw source, both needed by
                // the second pass.
                srcW[i]=p<0?localRest:srcW[p]*localRest; nativeW[i]=p<0?s:nativeW[p]*s;
            }
            r.World=new PoseMatrix[53];r.Local=new PoseMatrix[53];
            var rots=new double[53][];
            for(int i=0;i<53;i++){
                int p=ZalriroV5MotionData.Parents[i];
                double[] coord;
                // Calibrated bones take their native world rotation times a fixed calibration;
                // controlled children of controlled parents carry the parent's rebuilt rotation
                // forward by the native parent-to-child change; others use the retargeted world
                // rotation.
                if(ZalriroV5MotionData.HasCalibration[i])coord=PoseMatrix.Multiply3(nativeW[i].PolarRotation(),PoseMatrix.Slice3(ZalriroV5MotionData.UpperFrameCalibration,i));
                else if(ZalriroV5MotionData.Controlled[i]&&p>=0&&ZalriroV5MotionData.Controlled[p])
                    coord=PoseMatrix.Multiply3(PoseMatrix.Multiply3(rots[p],PoseMatrix.Transpose3(nativeW[p].PolarRotation())),nativeW[i].PolarRotation());
                else coord=srcW[i].PolarRotation();
                // rots holds world-space orthonormal rotations so children can reference them.
                rots[i]=coord;
                var t=proposed[i];
                // rots[p]ᵀ·coord converts the world rotation back to parent-relative, valid
                // because rots[p] is orthonormal.
                if(ZalriroV5MotionData.Controlled[i])t=PoseMatrix.FromRotationTranslationScale(
                    p<0?coord:PoseMatrix.Multiply3(PoseMatrix.Transpose3(rots[p]),coord),
                    new[]{proposed[i][0,3],proposed[i][1,3],proposed[i][2,3]},proposed[i].ColumnScales());
                r.Local[i]=t;
                r.World[i]=p<0?t:r.World[p]*t;
            }
            // Constants are, in order, support, core, neutral, exact and power for Basis.
            r.UpperBasis=Basis(r.Local,ZalriroV5MotionData.UpperFeatureBones,ZalriroV5MotionData.UpperCenters,
                0.7214571287138644,0.23447356683200593,0.5523034099465447,1e-12,2.0);
            r.LowerBasis=Basis(r.Local,ZalriroV5MotionData.LowerFeatureBones,ZalriroV5MotionData.LowerCenters,
                2.0367943664772117,0.6619581691050939,0.4158937741519898,1e-12,2.0);
            return r;
        }
        /// <summary>
        /// Nine values per bone: rotation vector, translation offset over rest radius, and log
        /// scale ratio per axis.
        /// </summary>
        public double[] Features(PoseMatrix[] local,int[] bones){
            var v=new double[bones.Length*9]; int j=0;
            foreach(int i in bones){
                var s=local[i];var t=fittedRest[i];
                var delta=PoseMatrix.Multiply3(PoseMatrix.Transpose3(fittedRestRot[i]),s.PolarRotation());
                var qq=PoseMatrix.Quaternion(delta);var len=Math.Sqrt(qq[0]*qq[0]+qq[1]*qq[1]+qq[2]*qq[2]);
                // 2·atan2(len,w)/len turns the quaternion vector into axis·angle; near zero it
                // tends to 2, used directly.
                double angle=len<1e-12?2:2*Math.Atan2(len,qq[3])/len;
                for(int k=0;k<3;k++)v[j++]=qq[k]*angle;
                // Radius floors at 0.01 so bones at the parent origin do not divide by zero.
                double radius=Math.Max(0.01,Math.Sqrt(t[0,3]*t[0,3]+t[1,3]*t[1,3]+t[2,3]*t[2,3]));
                for(int k=0;k<3;k++)v[j++]=(s[k,3]-t[k,3])/radius;
                var sc=s.ColumnScales();var tc=t.ColumnScales();
                for(int k=0;k<3;k++)v[j++]=Math.Log(Math.Max(sc[k],1e-12)/Math.Max(tc[k],1e-12));
            }
            // Tiny residues are forced to exact zeros so a rest pose yields a zero vector.
            for(int i=0;i<v.Length;i++)if(Math.Abs(v[i])<1e-12)v[i]=0;return v;
        }
        public double[] Basis(PoseMatrix[] local,int[] bones,double[] centers,
            double support,double core,double neutral,double exact,double power){
            // centers must hold n consecutive blocks of q.Length values.
            var q=Features(local,bones);int n=centers.Length/q.Length;var y=new double[n];
            double mag=0;foreach(double z in q)mag+=z*z;
            double strength=Clamp(Math.Sqrt(mag)/neutral);
            // Smoothstep of magnitude/neutral: 0 at rest, 1 once magnitude reaches neutral;
            // strength 0.5 gives 0.5.
            double blend=strength*strength*strength*(10-15*strength+6*strength*strength);
            if(blend==0)return y;
            var d=new double[n];double best=double.PositiveInfinity;int bestIndex=-1;
            for(int i=0;i<n;i++){
                double s=0;for(int k=0;k<q.Length;k++){double e=q[k]-centers[i*q.Length+k];s+=e*e;}d[i]=Math.Sqrt(s);
                if(d[i]<best){best=d[i];bestIndex=i;}
            }
            // An exact hit gives the full blend to that center; a nearest center at or beyond
            // support gives all zeros.
            if(best<=exact){y[bestIndex]=blend;return y;}if(best>=support)return y;
            double supp=1,sum=0;
            for(int i=0;i<n;i++){
                // ramp is 1 within core and 0 beyond support, so supp drops to 0 when any center
                // sits within core.
                double u=Clamp((d[i]-core)/(support-core));
                double ramp=Clamp(1-(6*Math.Pow(u,5)-15*Math.Pow(u,4)+10*Math.Pow(u,3)));
                supp*=1-ramp;
                double ratio=d[i]/support;double falloff=Math.Pow(Math.Max(1-ratio,0),4)*(1+4*ratio);
                // best/d weighting gives the nearest center the largest share; d[i] cannot be zero
                // here because best ≤ exact already returned.
                y[i]=Math.Pow(best/d[i],power)*falloff;sum+=y[i];
            }
            // Weights are normalised to sum to blend·(1−supp), fading out as the pose leaves every
            // core.
            if(sum>0)for(int i=0;i<n;i++)y[i]=y[i]/sum*blend*Clamp(1-supp);
            return y;
        }
        static double Clamp(double x){return Math.Max(0,Math.Min(1,x));}
    }
}
