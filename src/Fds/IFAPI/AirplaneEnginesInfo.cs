/*
 * The shape of the engines reply: a list with one EngineInfo per engine, each holding only its
 * state.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Fds.IFAPI
{
    /// <summary>
    /// Reply to Airplane.GetEnginesState: one entry per engine.
    /// </summary>
    [DataContract]
    public class AirplaneEnginesInfo : APIResponse
    {
        [DataMember]
        public List<EngineInfo> Engines { get; set; }
    }

    [DataContract]
    public class EngineInfo
    {
        [DataMember]
        public EngineState State { get; set; }
    }

    [DataContract]
    public enum EngineState
    {
        /// <summary>
        /// Off is the enum's default value 0, so an EngineInfo whose state is absent reads as Off.
        /// </summary>
        [EnumMember]
        Off,
        [EnumMember]
        Running
    }
}
