// Stand-in for MagicaCloth2's ClothSerializeData2, SelectionData, PreBuildSerializeData and VertexAttribute
// (MagicaCloth2 runtime): the second block of a cloth's data, holding its vertex selection and rest initialization
// data.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagicaCloth2
{
    [Serializable]
    public class ClothSerializeData2
    {
        public ClothInitSerializeData initData = new ClothInitSerializeData();
        public SelectionData selectionData = new SelectionData();
        public PreBuildSerializeData preBuildData = new PreBuildSerializeData();
        public Dictionary<Transform, VertexAttribute> boneAttributeDict = new Dictionary<Transform, VertexAttribute>();

        /// <summary>One attribute per vertex for each source renderer, in source renderer order.</summary>
        public List<VertexAttribute[]> vertexAttributeList = new List<VertexAttribute[]>();
    }

    /// <summary>
    /// A selection painted in the editor. The stand-in holds none: a manual selection is handed over in
    /// <see cref="ClothSerializeData2.vertexAttributeList"/>.
    /// </summary>
    [Serializable]
    public class SelectionData
    {
    }

    [Serializable]
    public class PreBuildSerializeData
    {
        public bool enabled;
    }

    /// <summary>
    /// What a vertex does in the simulation: held fixed to its skinned pose, or moving freely.
    /// </summary>
    [Serializable]
    public struct VertexAttribute : IEquatable<VertexAttribute>
    {
        const byte FixedFlag = 0x01;
        const byte MoveFlag = 0x02;

        public static readonly VertexAttribute Fixed = new VertexAttribute(FixedFlag);
        public static readonly VertexAttribute Move = new VertexAttribute(MoveFlag);
        internal static readonly VertexAttribute Invalid = new VertexAttribute(0);

        [SerializeField] byte value;

        VertexAttribute(byte value)
        {
            this.value = value;
        }

        public bool Equals(VertexAttribute other) { return value == other.value; }
        public override bool Equals(object obj) { return obj is VertexAttribute other && Equals(other); }
        public override int GetHashCode() { return value; }
        public static bool operator ==(VertexAttribute a, VertexAttribute b) { return a.value == b.value; }
        public static bool operator !=(VertexAttribute a, VertexAttribute b) { return a.value != b.value; }
    }
}
