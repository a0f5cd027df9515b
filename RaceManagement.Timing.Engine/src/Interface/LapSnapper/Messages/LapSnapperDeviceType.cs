/*
 * Device types, each serialized as the string form of its own number through EnumMember.
 */
using System.Runtime.Serialization;

namespace RaceManagement.Timing.Engine.Interface.LapSnapper.Messages
{
    public enum LapSnapperDeviceType
    {
        [EnumMember(Value = "1")]
        One = 1,
        [EnumMember(Value = "2")]
        Two = 2,
    }
}
