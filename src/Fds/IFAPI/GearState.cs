/*
 * Lists landing gear states for data contract serialization; Unknown comes first, so default
 * values read as Unknown.
 */
using System.Runtime.Serialization;

namespace Fds.IFAPI
{
    [DataContract]
    public enum GearState
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        Down,
        [EnumMember]
        Up,
        [EnumMember]
        Moving,
        [EnumMember]
        MovingDown,
        [EnumMember]
        MovingUp
    }
}
