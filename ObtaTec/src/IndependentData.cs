/*
 * Deep-copies arbitrary object graphs by reflection so a copied recipe holds no mutable data in
 * common with its source. CopyObject recurses through the graph. It returns primitives, strings
 * and Unity objects as-is, and rebuilds curves, arrays, lists and dictionaries. Any other object
 * is cloned with MemberwiseClone and each of its instance fields is replaced with a copy. A
 * reference-identity map shared across one Copy call keeps shared references shared and stops
 * cycles. CopyRecipe applies this to each field of Recipe and then points the result at the given
 * item.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ObtaTec {
  public static class IndependentData {
    /// <summary>
    /// Reflection handle to the protected MemberwiseClone. It makes a shallow duplicate whose
    /// fields are then overwritten with deep copies.
    /// </summary>
    static readonly MethodInfo Memberwise=typeof(object).GetMethod("MemberwiseClone",BindingFlags.Instance|BindingFlags.NonPublic);
    /// <summary>
    /// Compares by identity and uses the runtime identity hash, so objects that override Equals or
    /// GetHashCode are still tracked as distinct instances.
    /// </summary>
    sealed class ReferenceComparer:IEqualityComparer<object> { public bool Equals(object a,object b){return ReferenceEquals(a,b);} public int GetHashCode(object a){return RuntimeHelpers.GetHashCode(a);} }

    public static T Copy<T>(T source) { return (T)CopyObject(source,new Dictionary<object,object>(new ReferenceComparer())); }
    static object CopyObject(object source,Dictionary<object,object> seen) {
      if(source==null) return null;
      Type type=source.GetType();
      // Unity objects are returned by reference, so the copy points at the same assets and
      // components as the source.
      if(type.IsPrimitive||type.IsEnum||source is string||source is decimal||source is DateTime||source is Guid||source is Type||source is UnityEngine.Object) return source;
      if(source is Delegate) throw new InvalidOperationException("Unexpected delegate in vanilla item data: "+type.FullName);
      object known;
      // Value types are not recorded because their boxes have no stable identity. A reference seen
      // before returns its earlier copy: if A and B both hold C, the copies of A and B hold one
      // copy of C.
      if(!type.IsValueType && seen.TryGetValue(source,out known)) return known;
      var curve=source as AnimationCurve;
      // The curve is registered before returning, so later references to it reuse this copy.
      if(curve!=null) { var copiedCurve=new AnimationCurve(curve.keys){ preWrapMode=curve.preWrapMode, postWrapMode=curve.postWrapMode }; seen.Add(source,copiedCurve); return copiedCurve; }
      var array=source as Array;
      if(array!=null) {
        if(array.Rank!=1) throw new InvalidOperationException("Unsupported multi-dimensional item data");
        // The array is registered before its elements are copied, so an array that contains itself
        // resolves to the new array instead of recursing forever.
        var copiedArray=Array.CreateInstance(type.GetElementType(),array.Length); seen.Add(source,copiedArray);
        for(int i=0;i<array.Length;i++) copiedArray.SetValue(CopyObject(array.GetValue(i),seen),i);
        return copiedArray;
      }
      var list=source as IList;
      if(list!=null) {
        // Requires the list type to have a parameterless constructor. Elements are added in
        // enumeration order.
        var copied=(IList)Activator.CreateInstance(type); seen.Add(source,copied);
        foreach(object value in list) copied.Add(CopyObject(value,seen));
        return copied;
      }
      var dictionary=source as IDictionary;
      if(dictionary!=null) {
        var copied=(IDictionary)Activator.CreateInstance(type); seen.Add(source,copied);
        foreach(DictionaryEntry entry in dictionary) copied.Add(CopyObject(entry.Key,seen),CopyObject(entry.Value,seen));
        return copied;
      }
      // For value types the boxed duplicate is filled in place and returned boxed.
      object duplicate=Memberwise.Invoke(source,null); if(!type.IsValueType) seen.Add(source,duplicate);
      foreach(FieldInfo field in Fields(type)) field.SetValue(duplicate,CopyObject(field.GetValue(source),seen));
      return duplicate;
    }
    public static IEnumerable<FieldInfo> Fields(Type type) {
      // Walks up the inheritance chain and stops at UnityEngine.Object, so fields declared there
      // and above are skipped.
      while(type!=null && type!=typeof(object) && type!=typeof(UnityEngine.Object)) {
        foreach(FieldInfo field in type.GetFields(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.DeclaredOnly))
          if(!field.IsStatic) yield return field;
        type=type.BaseType;
      }
    }
    public static void CopyRecipe(Recipe source,Recipe destination,ItemDrop item) {
      if(!source||!destination||source==destination||!item) throw new InvalidOperationException("Independent recipe/source/item required");
      // Only fields declared directly on Recipe are copied, each through Copy, so any Unity
      // objects they hold stay shared. m_item is then overwritten so the new recipe yields the
      // given item.
      foreach(FieldInfo field in typeof(Recipe).GetFields(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.DeclaredOnly)) if(!field.IsStatic) field.SetValue(destination,Copy(field.GetValue(source)));
      destination.m_item=item;
    }
  }
}
