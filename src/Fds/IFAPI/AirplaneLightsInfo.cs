/*
 * The shape of the lights reply: two flags, landing and strobe, each false when the reply omits
 * it.
 */
using System.Runtime.Serialization;

namespace Fds.IFAPI
{
    /// <summary>
    /// Reply to Airplane.GetLightsState.
    /// </summary>
    [DataContract]
    public class AirplaneLightsInfo : APIResponse
    {
        [DataMember]
        public bool LandingLights { get; set; }
        [DataMember]
        public bool StrobeLights { get; set; }
    }
}
