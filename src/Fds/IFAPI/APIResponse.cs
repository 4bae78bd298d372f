using System.Runtime.Serialization;

namespace Fds.IFAPI
{
    /// <summary>
    /// What every reply of the simulator carries: the outcome and the reply's type name.
    /// </summary>
    [DataContract]
    public class APIResponse
    {
        [DataMember]
        public APIResult Result { get; set; }
        [DataMember]
        public string Type { get; set; }
    }
}
