/*
 * Defines a serializable three-step spoiler position and a separate bit-flag spoiler type.
 */
using System;
using System.Runtime.Serialization;

namespace Fds.IFAPI
{
    [DataContract]
    public enum SpoilersPosition
    {
        [EnumMember]
        Retracted,
        [EnumMember]
        Flight,
        [EnumMember]
        Full
    }
    /// <summary>
    /// Values are powers of two so they combine, e.g. Flight | ARM gives 6.
    /// </summary>
    [Flags]
    public enum SpoilerType
    {
        Unknown = 0,
        None = 1,
        Flight = 2,
        ARM = 4,
    }
}
