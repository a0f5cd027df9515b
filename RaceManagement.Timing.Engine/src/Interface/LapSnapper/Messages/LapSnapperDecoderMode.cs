/*
 * Decoder roles, serialized as the strings 1 and 2 through EnumMember values that match the
 * numbers.
 */
using System.Runtime.Serialization;

namespace RaceManagement.Timing.Engine.Interface.LapSnapper.Messages
{
    public enum LapSnapperDecoderMode
    {
        [EnumMember(Value = "1")]
        Host = 1,

        [EnumMember(Value = "2")]
        Slave = 2,
    }
}
