// Stand-in for MagicaCloth2's MagicaCloth component and MagicaManager (MagicaCloth2 runtime). The cloth engine is not
// rebuilt: a MagicaCloth keeps the settings and data it is handed, and a build validates them and reports its result
// through OnBuildComplete. Nothing is simulated.
using System;
using UnityEngine;

namespace MagicaCloth2
{
    public class MagicaCloth : MonoBehaviour
    {
        [SerializeField] ClothSerializeData serializeData = new ClothSerializeData();
        [SerializeField] ClothSerializeData2 serializeData2 = new ClothSerializeData2();

        [NonSerialized] ClothProcess process;
        [NonSerialized] bool initialized;
        [NonSerialized] bool built;

        /// <summary>Raised when a build ends, with whether its settings validated. The stand-in raises it from
        /// within <see cref="BuildAndRun"/>.</summary>
        [field: NonSerialized]
        public event Action<MagicaCloth, bool> OnBuildComplete;

        public ClothSerializeData SerializeData { get { return serializeData; } }

        public ClothProcess Process { get { return process ?? (process = new ClothProcess(this)); } }

        public ClothSerializeData2 GetSerializeData2()
        {
            return serializeData2;
        }

        /// <summary>
        /// Stops the component from building on its own at start. The stand-in never builds on its own.
        /// </summary>
        public void DisableAutoBuild()
        {
        }

        /// <summary>Readies the component for a build; repeated calls do nothing.</summary>
        public void Initialize()
        {
            if (initialized) return;
            initialized = true;
            Process.Result = default(ResultCode);
            Process.InitDataResult = default(ResultCode);
        }

        /// <summary>
        /// Builds once: validates the settings (sources, cloth kind, vertex selection) and the rest initialization
        /// data held in <see cref="GetSerializeData2"/>, records both results on <see cref="Process"/>, and raises
        /// <see cref="OnBuildComplete"/> with whether the settings validated. Init data that fails its check does not
        /// fail the build; it shows in <see cref="ClothProcess.InitDataResult"/>. Returns false when the component is
        /// destroyed or has already built.
        /// </summary>
        public bool BuildAndRun()
        {
            if (!this || built) return false;
            Initialize();
            built = true;
            ClothProcess current = Process;
            ClothInitSerializeData initData = serializeData2 == null ? null : serializeData2.initData;
            current.InitDataResult = initData == null ? ResultCode.Error("No init data was handed in") : initData.DataValidate(current);
            current.Result = serializeData.Validate(serializeData2);
            Action<MagicaCloth, bool> complete = OnBuildComplete;
            if (complete != null) complete(this, current.Result.IsSuccess());
            return true;
        }

        /// <summary>True once a build has succeeded on this (undestroyed) component.</summary>
        public bool IsValid()
        {
            return this && built && Process.Result.IsSuccess();
        }

        /// <summary>
        /// Returns the simulation to its start pose. The stand-in simulates nothing, so there is no state to reset.
        /// </summary>
        public void ResetCloth(bool keepPose = false)
        {
        }
    }

    public static class MagicaManager
    {
        /// <summary>Raised before each simulation step.</summary>
        public static event Action OnPreSimulation;

        /// <summary>Host side: the step that a running Magica manager would take each frame before simulating.</summary>
        public static void RaisePreSimulation()
        {
            Action handlers = OnPreSimulation;
            if (handlers != null) handlers();
        }
    }
}
