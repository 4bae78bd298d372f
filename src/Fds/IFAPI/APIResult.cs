/*
 * Defines a two-value serializable result code, OK or Error.
 */
using System.Runtime.Serialization;

namespace Fds.IFAPI
{
    [DataContract]
    public enum APIResult
    {
        [EnumMember]
        OK,
        [EnumMember]
        Error
    }
}
