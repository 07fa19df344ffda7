/*
 * Checks that a native skinned body matches a template renderer and, if it does, builds a bone
 * array in the template's palette order out of the native body's own transforms. Resolve runs its
 * checks in a fixed order: required objects, palette and bindpose lengths, root bone name,
 * renderer local transform and parent scale, unique native bone names, and then per-bone
 * containment, parent names and bindposes. Each failure goes through Fail, so resolved stays null
 * and reason carries the message.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace NH_Zalriro { public static class NativeSkinBinding {
 public static bool Resolve(SkinnedMeshRenderer template,SkinnedMeshRenderer native,Animator driver,out Transform[] resolved,out string reason){resolved=null;reason="";
  if(!template||!native||!driver||!template.sharedMesh||!native.sharedMesh)return Fail("Missing template, native body, mesh or cached Animator",out reason);
  var tb=template.bones;var nb=native.bones;var tp=template.sharedMesh.bindposes;var np=native.sharedMesh.bindposes;if(tb.Length==0||tb.Length!=tp.Length||nb.Length!=np.Length)return Fail("Bone/bindpose palette length mismatch",out reason);
  if(!template.rootBone||!native.rootBone||template.rootBone.name!=native.rootBone.name)return Fail("Native rootBone differs from the verified template",out reason);
  if(!SameLocal(template.transform,native.transform)||!template.transform.parent||!native.transform.parent||template.transform.parent.name!=native.transform.parent.name||(template.transform.parent.localScale-native.transform.parent.localScale).sqrMagnitude>1e-8f)return Fail("Native renderer coordinate space/parent scale differs from the verified template",out reason);
  var map=new Dictionary<string,int>(StringComparer.Ordinal);
  // Template bones are matched to native bones by name, so a null or repeated native name aborts
  // instead of letting a later entry overwrite an earlier one.
  for(int i=0;i<nb.Length;i++){if(!nb[i]||map.ContainsKey(nb[i].name))return Fail("Missing or ambiguous native bone at "+i,out reason);map.Add(nb[i].name,i);}
  if(!map.TryGetValue(native.rootBone.name,out int rootIndex)||nb[rootIndex]!=native.rootBone)return Fail("rootBone is not the native palette object",out reason);
  var seen=new HashSet<string>(StringComparer.Ordinal);var res=new Transform[tb.Length];
  for(int i=0;i<tb.Length;i++){
   // seen rejects a template palette that names the same bone twice, so one native transform can
   // never fill two slots.
   if(!tb[i]||!seen.Add(tb[i].name)||!map.TryGetValue(tb[i].name,out int j))return Fail("Missing or ambiguous expected bone at "+i,out reason);
   var n=nb[j];if(n!=driver.transform&&!n.IsChildOf(driver.transform))return Fail("Bone is outside the cached native Animator: "+n.name,out reason);
   if(!n.parent||!tb[i].parent||n.parent.name!=tb[i].parent.name)return Fail("Parent hierarchy mismatch: "+n.name,out reason);
   // This only runs when the parent's name is itself in the native palette; a parent outside the
   // palette passes unchecked.
   if(map.TryGetValue(n.parent.name,out int pi)&&n.parent!=nb[pi])return Fail("Parent does not reference the native palette: "+n.name,out reason);
   // All 16 matrix elements must agree within 1e-6, so a difference of 2e-6 fails; any NaN or
   // infinity fails even when both sides hold the same value.
   for(int k=0;k<16;k++){float a=tp[i][k],b=np[j][k];if(float.IsNaN(a)||float.IsInfinity(a)||float.IsNaN(b)||float.IsInfinity(b)||Mathf.Abs(a-b)>1e-6f)return Fail("Native rest bindpose differs at "+n.name,out reason);}
   res[i]=n;
  }
  if(native.rootBone!=driver.transform&&!native.rootBone.IsChildOf(driver.transform))return Fail("rootBone is outside the cached native Animator",out reason);
  resolved=res;return true;
 }
 /// <summary>
 /// The absolute value of the dot product is used because q and -q are the same rotation; this
 /// gives a tolerance of about 0.16 degrees.
 /// </summary>
 static bool SameLocal(Transform a,Transform b){return (a.localPosition-b.localPosition).sqrMagnitude<1e-10f&&(a.localScale-b.localScale).sqrMagnitude<1e-8f&&Mathf.Abs(Quaternion.Dot(a.localRotation,b.localRotation))>0.999999f;}
 static bool Fail(string text,out string reason){reason=text;return false;}
}}
