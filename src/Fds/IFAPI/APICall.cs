/*
 * The request shape serialized for the simulator: a command name plus name/value pairs, with every
 * value carried as a string whatever its meaning.
 */
using System.Runtime.Serialization;

namespace Fds.IFAPI
{
    /// <summary>
    /// A request to the simulator, e.g. {"Command":"Airplane.GetState","Parameters":[]}.
    /// </summary>
    [DataContract]
    public class APICall
    {
        [DataMember]
        public string Command { get; set; }
        [DataMember]
        public CallParameter[] Parameters { get; set; }
    }

    [DataContract]
    public class CallParameter
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Value { get; set; }
    }
}
