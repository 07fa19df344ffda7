// Stand-in for MagicaCloth2's ClothInitSerializeData and RenderSetupSerializeData (MagicaCloth2 runtime): rest
// initialization data serialized from RenderSetupData, and the checks that it still fits the cloth and renderer it is
// used with.
using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;

namespace MagicaCloth2
{
    [Serializable]
    public class ClothInitSerializeData
    {
        public List<RenderSetupSerializeData> clothSetupDataList = new List<RenderSetupSerializeData>();
        [SerializeField] internal ClothProcess.ClothType clothType;
        [SerializeField] internal TransformRecord clothTransformRecord;
        [SerializeField] internal TransformRecord normalAdjustmentTransformRecord;

        public bool HasData()
        {
            return clothSetupDataList.Count != 0 && clothTransformRecord != null && normalAdjustmentTransformRecord != null;
        }

        /// <summary>
        /// Keeps one <see cref="RenderSetupSerializeData"/> per setup, in source renderer order. Refuses (returns
        /// false and keeps nothing) unless the cloth is a MeshCloth, each setup read its renderer and belongs to the
        /// source renderer at its place, the arrays cover every recorded transform with finite values, and the
        /// records name the cloth transform and the normal adjustment transform (the cloth's own when none is set).
        /// </summary>
        public bool Serialize(ClothSerializeData sdata, TransformRecord clothTransformRecord,
            TransformRecord normalAdjustmentTransformRecord, List<RenderSetupData> setupList)
        {
            clothSetupDataList = new List<RenderSetupSerializeData>();
            this.clothTransformRecord = null;
            this.normalAdjustmentTransformRecord = null;
            if (sdata == null || sdata.clothType != ClothProcess.ClothType.MeshCloth) return false;
            if (clothTransformRecord == null || !clothTransformRecord.transform || !clothTransformRecord.recorded) return false;
            if (normalAdjustmentTransformRecord == null || !normalAdjustmentTransformRecord.transform || !normalAdjustmentTransformRecord.recorded) return false;
            Transform normal = sdata.normalAlignmentSetting.adjustmentTransform ? sdata.normalAlignmentSetting.adjustmentTransform : clothTransformRecord.transform;
            if (normalAdjustmentTransformRecord.transform != normal) return false;
            if (setupList == null || sdata.sourceRenderers == null || setupList.Count == 0 || setupList.Count != sdata.sourceRenderers.Count) return false;
            var stored = new List<RenderSetupSerializeData>();
            for (int i = 0; i < setupList.Count; i++)
            {
                RenderSetupData setup = setupList[i];
                if (setup == null || setup.disposed || !setup.result.IsSuccess()) return false;
                if (!setup.renderer || setup.renderer != sdata.sourceRenderers[i]) return false;
                var data = new RenderSetupSerializeData(setup);
                if (!data.ValidateValues().IsSuccess()) return false;
                stored.Add(data);
            }
            clothType = sdata.clothType;
            this.clothTransformRecord = clothTransformRecord;
            this.normalAdjustmentTransformRecord = normalAdjustmentTransformRecord;
            clothSetupDataList = stored;
            return true;
        }

        /// <summary>
        /// Checks the data against the cloth of <paramref name="process"/> as it is now: same kind, the cloth and normal
        /// adjustment transforms recorded (the cloth's scale unchanged), and each stored setup fitting the source
        /// renderer at its place.
        /// </summary>
        public ResultCode DataValidate(ClothProcess process)
        {
            if (!HasData()) return ResultCode.Error("Init data is empty");
            if (process == null || !process.cloth) return ResultCode.Error("No cloth to validate against");
            MagicaCloth cloth = process.cloth;
            ClothSerializeData sdata = cloth.SerializeData;
            if (sdata.clothType != clothType) return ResultCode.Error("Cloth type differs from the init data");
            if (clothTransformRecord.transform != cloth.transform) return ResultCode.Error("Init data records another cloth transform");
            if (!SameScale(clothTransformRecord.scale, cloth.transform.lossyScale)) return ResultCode.Error("Cloth scale changed since the init data was recorded");
            Transform normal = sdata.normalAlignmentSetting.adjustmentTransform ? sdata.normalAlignmentSetting.adjustmentTransform : cloth.transform;
            if (normalAdjustmentTransformRecord.transform != normal) return ResultCode.Error("Init data records another normal adjustment transform");
            if (sdata.sourceRenderers == null || sdata.sourceRenderers.Count != clothSetupDataList.Count)
                return ResultCode.Error("Source renderer count differs from the init data");
            for (int i = 0; i < clothSetupDataList.Count; i++)
            {
                if (clothSetupDataList[i] == null) return ResultCode.Error("Init setup " + i + " is missing");
                ResultCode setup = clothSetupDataList[i].Validate(sdata.sourceRenderers[i]);
                if (!setup.IsSuccess()) return ResultCode.Error("Init setup " + i + ": " + setup.Reason);
            }
            return ResultCode.Success();
        }

        static bool SameScale(Vector3 a, Vector3 b)
        {
            return Close(a.x, b.x) && Close(a.y, b.y) && Close(a.z, b.z);
        }

        static bool Close(float a, float b)
        {
            return Math.Abs(a - b) <= 1e-4f * Math.Max(1f, Math.Max(Math.Abs(a), Math.Abs(b)));
        }
    }

    /// <summary>
    /// The serialized copy of one <see cref="RenderSetupData"/>: the renderer's counts, its recorded transforms
    /// (bones in palette order, then the renderer's) and their poses.
    /// </summary>
    [Serializable]
    public class RenderSetupSerializeData
    {
        [SerializeField] internal int vertexCount;
        [SerializeField] internal int skinBoneCount;
        [SerializeField] internal bool hasBoneWeight;
        [SerializeField] internal int renderTransformIndex;
        [SerializeField] internal List<Transform> transformList;
        [SerializeField] internal float3[] transformPositions;
        [SerializeField] internal quaternion[] transformRotations;
        [SerializeField] internal float3[] transformLocalPositions;
        [SerializeField] internal quaternion[] transformLocalRotations;
        [SerializeField] internal Vector3[] transformScales;

        RenderSetupSerializeData()
        {
        }

        internal RenderSetupSerializeData(RenderSetupData setup)
        {
            vertexCount = setup.vertexCount;
            skinBoneCount = setup.skinBoneCount;
            hasBoneWeight = setup.hasBoneWeight;
            renderTransformIndex = setup.renderTransformIndex;
            transformList = new List<Transform>(setup.transformList);
            transformPositions = Copy(setup.transformPositions);
            transformRotations = Copy(setup.transformRotations);
            transformLocalPositions = Copy(setup.transformLocalPositions);
            transformLocalRotations = Copy(setup.transformLocalRotations);
            transformScales = Copy(setup.transformScales);
        }

        static T[] Copy<T>(T[] array)
        {
            return array == null ? null : (T[])array.Clone();
        }

        /// <summary>
        /// True when the stored data fits <paramref name="ren"/>: its mesh has the stored vertex count, it has the
        /// stored bones in the same order, bone weights as stored, and it is the renderer whose transform was recorded.
        /// </summary>
        public bool DataValidateMeshCloth(Renderer ren)
        {
            return Validate(ren).IsSuccess();
        }

        internal ResultCode Validate(Renderer ren)
        {
            ResultCode values = ValidateValues();
            if (!values.IsSuccess()) return values;
            Mesh mesh; Transform[] bones; string why;
            if (!RendererSource.Read(ren, out mesh, out bones, out why)) return ResultCode.Error(why);
            if (mesh.vertexCount != vertexCount) return ResultCode.Error("Mesh has " + mesh.vertexCount + " vertices, init data " + vertexCount);
            if (bones.Length != skinBoneCount) return ResultCode.Error("Renderer has " + bones.Length + " bones, init data " + skinBoneCount);
            if (RendererSource.HasBoneWeight(mesh, bones) != hasBoneWeight) return ResultCode.Error("Renderer bone weights differ from the init data");
            int index;
            List<Transform> live = RendererSource.TransformList(ren, bones, out index);
            if (index != renderTransformIndex || live[index] != transformList[renderTransformIndex])
                return ResultCode.Error("Init data records another renderer transform");
            if (live.Count != transformList.Count) return ResultCode.Error("Renderer records " + live.Count + " transforms, init data " + transformList.Count);
            for (int i = 0; i < live.Count; i++)
                if (live[i] != transformList[i]) return ResultCode.Error("Recorded transform " + i + " differs from the renderer's");
            return ResultCode.Success();
        }

        /// <summary>
        /// The stored arrays cover every recorded transform, name existing transforms, and hold finite poses with
        /// non-zero rotations.
        /// </summary>
        internal ResultCode ValidateValues()
        {
            int count = transformList == null ? 0 : transformList.Count;
            if (count == 0 || renderTransformIndex < 0 || renderTransformIndex >= count) return ResultCode.Error("Init setup records no renderer transform");
            if (Length(transformPositions) != count || Length(transformRotations) != count || Length(transformLocalPositions) != count ||
                Length(transformLocalRotations) != count || Length(transformScales) != count)
                return ResultCode.Error("Init setup arrays do not cover its " + count + " transforms");
            for (int i = 0; i < count; i++)
            {
                if (!transformList[i]) return ResultCode.Error("Recorded transform " + i + " is missing");
                if (!Finite(transformPositions[i]) || !Finite(transformLocalPositions[i]) ||
                    !Finite(transformScales[i].x) || !Finite(transformScales[i].y) || !Finite(transformScales[i].z))
                    return ResultCode.Error("Recorded pose " + i + " is not finite");
                if (!Rotation(transformRotations[i]) || !Rotation(transformLocalRotations[i]))
                    return ResultCode.Error("Recorded rotation " + i + " is not finite or is zero");
            }
            return ResultCode.Success();
        }

        static int Length(Array array) { return array == null ? -1 : array.Length; }
        static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
        static bool Finite(float3 v) { return Finite(v.x) && Finite(v.y) && Finite(v.z); }

        static bool Rotation(quaternion q)
        {
            float4 v = q.value;
            return Finite(v.x) && Finite(v.y) && Finite(v.z) && Finite(v.w) &&
                (double)v.x * v.x + (double)v.y * v.y + (double)v.z * v.z + (double)v.w * v.w > 0.0;
        }
    }
}
