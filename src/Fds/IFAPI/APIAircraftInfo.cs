using System.Runtime.Serialization;

namespace Fds.IFAPI
{
    /// <summary>
    /// Reply to Airplane.GetInfo: the simulator's name for the aircraft being flown.
    /// </summary>
    [DataContract]
    public class APIAircraftInfo : APIResponse
    {
        [DataMember]
        public string Name { get; set; }
    }
}
