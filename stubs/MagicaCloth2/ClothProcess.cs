// Stand-in for MagicaCloth2's ClothProcess and ResultCode (MagicaCloth2 runtime): the cloth kinds, the result of a
// build and of the rest initialization data handed to it. No simulation runs here.
using System;

namespace MagicaCloth2
{
    /// <summary>
    /// The outcome of a check: success, or an error with the reason it failed. The default value is neither
    /// (nothing has been checked yet).
    /// </summary>
    public struct ResultCode
    {
        enum State { None, Success, Error }

        readonly State state;
        readonly string reason;

        ResultCode(State state, string reason)
        {
            this.state = state;
            this.reason = reason;
        }

        public static ResultCode Success() { return new ResultCode(State.Success, null); }
        public static ResultCode Error(string reason) { return new ResultCode(State.Error, reason ?? "unspecified"); }

        public bool IsSuccess() { return state == State.Success; }

        /// <summary>Why the check failed.</summary>
        public string Reason { get { return reason; } }
    }

    /// <summary>
    /// The runtime side of one MagicaCloth component: its kind and what its last build found.
    /// </summary>
    public class ClothProcess
    {
        public enum ClothType
        {
            MeshCloth,
            BoneCloth,
        }

        internal readonly MagicaCloth cloth;

        internal ClothProcess(MagicaCloth cloth)
        {
            this.cloth = cloth;
        }

        /// <summary>Whether the settings of the last build validated.</summary>
        internal ResultCode Result { get; set; }

        /// <summary>Whether the rest initialization data handed to the last build validated against this cloth.</summary>
        public ResultCode InitDataResult { get; internal set; }
    }
}
