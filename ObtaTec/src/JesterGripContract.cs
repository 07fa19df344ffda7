/*
 * Fits a custom weapon mesh to the hand positions of a separately fitted pose. GripProfile holds
 * measured shaft frames for the custom and native meshes, and its Validate pins them to fixed
 * values and bounds. JesterGripMath.Calculate maps the native hand joints into mesh space and
 * weights the correction by how near the off hand sits to the native shaft. It then solves for the
 * rotation that makes the custom shaft span the fitted hands, throwing whenever a bound is
 * exceeded. JesterVisualLease hides the original renderer and shows a copy of the mesh, plus named
 * effect children, at the corrected pose. Restore puts those effect children back before each new
 * Apply.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ObtaTec {
  [Serializable]
  public sealed class GripProfile {
    public string itemId, visualPrefab, sourceSha256, meshVertexSha256, meshTriangleSha256;
    public int vertexCount, triangleCount;
    /// <summary>
    /// Three-element arrays for serialization. Validate checks their length before the Vector3
    /// properties index them.
    /// </summary>
    public float[] shaftOrigin, shaftAxis, nativeShaftOrigin, nativeShaftAxis;
    public float shaftMin, shaftMax, nativeShaftMin, nativeShaftMax, maxTiltDegrees, maxPrimaryDisplacementMetres;
    public Vector3 Origin { get { return new Vector3(shaftOrigin[0],shaftOrigin[1],shaftOrigin[2]); } }
    /// <summary>
    /// The axis is normalised on read, so a stored axis need not be unit length.
    /// </summary>
    public Vector3 Axis { get { return new Vector3(shaftAxis[0],shaftAxis[1],shaftAxis[2]).normalized; } }
    public Vector3 NativeOrigin { get { return new Vector3(nativeShaftOrigin[0],nativeShaftOrigin[1],nativeShaftOrigin[2]); } }
    public Vector3 NativeAxis { get { return new Vector3(nativeShaftAxis[0],nativeShaftAxis[1],nativeShaftAxis[2]).normalized; } }
    public void Validate() {
      if(itemId!="ObtaTec"||visualPrefab!="JesterBattleaxeVisual"||shaftOrigin==null||shaftOrigin.Length!=3||shaftAxis==null||shaftAxis.Length!=3||nativeShaftOrigin==null||nativeShaftOrigin.Length!=3||nativeShaftAxis==null||nativeShaftAxis.Length!=3)
        throw new InvalidOperationException("Measured Jester grip identity/axis absent");
      // Every component and scalar must be finite. A NaN would otherwise pass the range checks
      // below, because comparisons with NaN are false.
      foreach(float[] values in new[]{shaftOrigin,shaftAxis,nativeShaftOrigin,nativeShaftAxis}) foreach(float value in values) Finite(value);
      foreach(float scalar in new[]{shaftMin,shaftMax,nativeShaftMin,nativeShaftMax,maxTiltDegrees,maxPrimaryDisplacementMetres}) Finite(scalar);
      // Both axes must equal +Z within a squared tolerance of 1e-8, about 1e-4 per component. The
      // custom origin must share the native origin's X and Y, so both shafts lie on one line and
      // differ only along Z.
      if((Axis-Vector3.forward).sqrMagnitude>1e-8f||(NativeAxis-Vector3.forward).sqrMagnitude>1e-8f||(NativeOrigin-new Vector3(-0.004408273f,0,0)).sqrMagnitude>1e-10f||new Vector2(Origin.x-NativeOrigin.x,Origin.y-NativeOrigin.y).sqrMagnitude>1e-10f) throw new InvalidOperationException("Custom packet is not aligned to the measured native shaft frame");
      // The native shaft range is pinned to measured constants. Tilt must lie in (0, 15] degrees
      // and primary displacement in (0, 0.4] metres.
      if(shaftMin>=shaftMax||Mathf.Abs(nativeShaftMin+0.153907f)>1e-6f||Mathf.Abs(nativeShaftMax-0.8115f)>1e-6f||maxTiltDegrees<=0f||maxTiltDegrees>15f||maxPrimaryDisplacementMetres<=0f||maxPrimaryDisplacementMetres>0.4f)
        throw new InvalidOperationException("Measured shaft/baseline bound contract invalid");
    }
    static void Finite(float value) { if(float.IsNaN(value)||float.IsInfinity(value)) throw new InvalidOperationException("Nonfinite grip profile"); }
  }
  public static class JesterGripMath {
    /// <summary>
    /// Smoothstep: the value is clamped to [0, 1] and then mapped to 3v²−2v³. For example, 0.5
    /// gives 0.5 and 0.25 gives 0.15625.
    /// </summary>
    static float Smooth(float value) { value=Mathf.Clamp01(value); return value*value*(3f-2f*value); }
    static void Finite(float value) { if(float.IsNaN(value)||float.IsInfinity(value)) throw new InvalidOperationException("Nonfinite custom grip input"); }
    static void Finite(Vector3 value) { Finite(value.x);Finite(value.y);Finite(value.z); }
    public static void ValidateInputs(Matrix4x4 item,Vector3 nativeRight,Vector3 fittedRight,Vector3 nativeLeft,Vector3 fittedLeft) {
      for(int row=0;row<4;row++) for(int column=0;column<4;column++) Finite(item[row,column]);
      Finite(nativeRight);Finite(fittedRight);Finite(nativeLeft);Finite(fittedLeft);
      // The determinant of the upper-left 3x3 is computed in double. Together with a bottom row of
      // (0,0,0,1), this requires an affine transform whose linear part is invertible.
      double determinant=item.m00*(item.m11*(double)item.m22-item.m12*(double)item.m21)-item.m01*(item.m10*(double)item.m22-item.m12*(double)item.m20)+item.m02*(item.m10*(double)item.m21-item.m11*(double)item.m20); if(Math.Abs(determinant)<1e-6||Mathf.Abs(item.m30)>1e-6f||Mathf.Abs(item.m31)>1e-6f||Mathf.Abs(item.m32)>1e-6f||Mathf.Abs(item.m33-1f)>1e-6f) throw new InvalidOperationException("Singular or non-affine custom grip item basis");
    }
    public static Quaternion Calculate(GripProfile profile,Matrix4x4 item,Vector3 nativeRight,Vector3 fittedRight,Vector3 nativeLeft,Vector3 fittedLeft,out float weight,out float tilt) {
      weight=0f; tilt=0f; ValidateInputs(item,nativeRight,fittedRight,nativeLeft,fittedLeft);
      if((fittedRight-nativeRight).magnitude>profile.maxPrimaryDisplacementMetres) throw new InvalidOperationException("Jester fitted primary exceeds retained displacement bound");
      // MultiplyVector applies only the linear part, so the hand positions are treated as offsets
      // from the item origin and mapped into mesh axes.
      item.SetColumn(3,new Vector4(0,0,0,1)); Vector3 nativeLeftMesh=item.inverse.MultiplyVector(nativeLeft), nativeRightMesh=item.inverse.MultiplyVector(nativeRight); Finite(nativeLeftMesh);Finite(nativeRightMesh);
      Vector3 nativeRelative=nativeLeftMesh-profile.NativeOrigin; float nativeAlong=Vector3.Dot(nativeRelative,profile.NativeAxis);
      // radial is the off hand's distance from the native shaft line, and nativeAlong is its
      // position along that line.
      float radial=(nativeRelative-profile.NativeAxis*nativeAlong).magnitude;
      // The first factor is 1 at radial 0.04 or less and 0 at 0.065 or more. For example, radial
      // 0.0525 gives Smooth(0.5)=0.5. The second factor ramps up over nativeAlong 0.03 to 0.07.
      // The third falls to 0 within 0.05 of the native shaft's far end.
      weight=Smooth((0.065f-radial)/0.025f)*Smooth((nativeAlong-0.03f)/0.04f)*Smooth((profile.nativeShaftMax-nativeAlong)/0.05f);
      // When the off hand is away from the shaft, no rotation is applied and tilt stays 0.
      if(weight<=0f) return Quaternion.identity;
      // primary is the main hand's position along the custom shaft. along is the native
      // hand-to-hand separation along the axis, and its sign gives the side the off hand lies on.
      float primary=Vector3.Dot(nativeRightMesh-profile.Origin,profile.Axis), along=Vector3.Dot(nativeLeftMesh-nativeRightMesh,profile.Axis);
      if(primary<profile.shaftMin||primary>profile.shaftMax) throw new InvalidOperationException("Native primary joint reference outside custom shaft");
      // offset is the part of the native hand separation perpendicular to the shaft. It is kept as
      // is, and only the axial distance is solved to match the fitted hand spacing.
      Vector3 offset=nativeLeftMesh-nativeRightMesh-profile.Axis*along; float spacing=(fittedLeft-fittedRight).magnitude;
      // By Pythagoras, axial² = spacing² − offset². For example, spacing 0.5 and offset 0.3 give
      // 0.16, an axial distance of 0.4. A result of zero or less means the fitted hands are closer
      // together than the perpendicular offset allows.
      float solved=spacing*spacing-offset.sqrMagnitude; if(solved<=0f||float.IsNaN(solved)||float.IsInfinity(solved)) throw new InvalidOperationException("Custom rigid shaft cannot fit fitted reference span");
      float secondary=primary+Mathf.Sign(along)*Mathf.Sqrt(solved);
      if(secondary<profile.shaftMin||secondary>profile.shaftMax) throw new InvalidOperationException("Fitted offhand joint reference outside measured custom shaft");
      // Rotates the solved mesh-space hand vector, mapped into item space, onto the fitted hand
      // vector. tilt is that rotation's angle in degrees.
      Quaternion rotation=Quaternion.FromToRotation(item.MultiplyVector(offset+profile.Axis*(secondary-primary)),fittedLeft-fittedRight); tilt=Quaternion.Angle(Quaternion.identity,rotation);
      if(float.IsNaN(tilt)||float.IsInfinity(tilt)||tilt>profile.maxTiltDegrees) throw new InvalidOperationException("Jester fitted visual exceeds retained tilt bound");
      // A partial weight interpolates the rotation, so weight 0.5 applies half the angle.
      return Quaternion.Slerp(Quaternion.identity,rotation,weight);
    }
  }
  public sealed class JesterVisualLease {
    sealed class EffectPose { public Transform Transform; public Vector3 Position; public Quaternion Rotation; }
    /// <summary>
    /// originalEnabled is captured once at construction and written back by every Restore.
    /// </summary>
    public readonly MeshRenderer Original; public readonly GameObject Visual; readonly bool originalEnabled; bool applied;
    readonly List<EffectPose> effects=new List<EffectPose>();
    public JesterVisualLease(GameObject root,AssetContract contract) {
      // Expects a direct child named default with a rigid mesh. A skinned renderer anywhere under
      // root is rejected.
      Transform visual=root?root.transform.Find("default"):null; MeshFilter filter=visual?visual.GetComponent<MeshFilter>():null; Original=visual?visual.GetComponent<MeshRenderer>():null;
      if(!Original||!filter||root.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length!=0) throw new InvalidOperationException("Exact Jester attach/default rigid visual absent");
      contract.RequireMesh(filter.sharedMesh);
      // Each named effect child must exist and carry no physics. Its pose is moved together with
      // the visual on Apply.
      foreach(string name in new[]{"UpgraderGlow","equiped","Point Light","flare"}) { Transform effect=root.transform.Find(name); if(!effect||effect.GetComponentsInChildren<Collider>(true).Length!=0||effect.GetComponentsInChildren<Rigidbody>(true).Length!=0) throw new InvalidOperationException("Jester cloned effect ownership changed: "+name); effects.Add(new EffectPose{Transform=effect}); }
      originalEnabled=Original.enabled; Visual=new GameObject("ObtaTec_FittedVisual"); Visual.transform.SetParent(visual,false); Visual.layer=visual.gameObject.layer;
      // Copies the materials, shadow and probe settings, and the per-renderer property block, so
      // the duplicate draws like the original. It stays inactive until Apply.
      Visual.AddComponent<MeshFilter>().sharedMesh=filter.sharedMesh; var renderer=Visual.AddComponent<MeshRenderer>(); renderer.sharedMaterials=Original.sharedMaterials; renderer.shadowCastingMode=Original.shadowCastingMode; renderer.receiveShadows=Original.receiveShadows; renderer.lightProbeUsage=Original.lightProbeUsage; renderer.reflectionProbeUsage=Original.reflectionProbeUsage; var block=new MaterialPropertyBlock(); Original.GetPropertyBlock(block); renderer.SetPropertyBlock(block); Visual.SetActive(false);
    }
    public void Apply(Vector3 origin,Vector3 nativePrimary,Vector3 fittedPrimary,Quaternion delta) {
      // Restore runs first so the effect children return to their saved local poses before being
      // moved again; otherwise the corrections would add up over repeated calls.
      Restore(); if(!Original||!Visual) return; Original.enabled=false;
      // A rigid move about the primary hand: the offset from the native primary is rotated by
      // delta and reattached at the fitted primary. With an identity delta, the visual is simply
      // shifted by fittedPrimary−nativePrimary.
      Visual.transform.SetPositionAndRotation(origin+fittedPrimary+delta*(Original.transform.position-origin-nativePrimary),delta*Original.transform.rotation);
      // Local poses are saved before the world-space move, so Restore can undo it.
      foreach(EffectPose pose in effects) if(pose.Transform) { pose.Position=pose.Transform.localPosition;pose.Rotation=pose.Transform.localRotation;pose.Transform.SetPositionAndRotation(origin+fittedPrimary+delta*(pose.Transform.position-origin-nativePrimary),delta*pose.Transform.rotation);}
      applied=true;Visual.SetActive(true);
    }
    public void Restore() {
      if(Original) Original.enabled=originalEnabled; if(Visual) Visual.SetActive(false);
      if(applied) foreach(EffectPose pose in effects) if(pose.Transform) { pose.Transform.localPosition=pose.Position;pose.Transform.localRotation=pose.Rotation;}
      applied=false;
    }
    /// <summary>
    /// Restore runs before the visual is destroyed, so the original renderer and effect poses are
    /// reinstated.
    /// </summary>
    public void Clear() { Restore(); if(Visual) UnityEngine.Object.Destroy(Visual); }
  }
}
