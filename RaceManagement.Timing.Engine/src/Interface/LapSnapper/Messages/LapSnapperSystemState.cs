/*
 * States the device reports, from Unknown at -1 through AutomaticSessionStart at 10. Each
 * EnumMember value is the string of the member's number, so for example "2" deserializes to
 * Timing.
 */
using System.Runtime.Serialization;

namespace RaceManagement.Timing.Engine.Interface.LapSnapper.Messages
{
    public enum LapSnapperSystemState
    {
        /// <summary>
        /// Unknown sits at -1, below the numbered states 0 to 10.
        /// </summary>
        [EnumMember(Value = "-1")]
        Unknown = -1,

        [EnumMember(Value = "0")]
        MainMenu = 0,

        [EnumMember(Value = "1")]
        SessionOptions = 1,

        [EnumMember(Value = "2")]
        Timing = 2,

        [EnumMember(Value = "3")]
        TImingRecovery = 3,

        [EnumMember(Value = "4")]
        Results = 4,

        [EnumMember(Value = "5")]
        ResultsBrowsing = 5,

        [EnumMember(Value = "6")]
        ResultsBrowsingSave = 6,

        [EnumMember(Value = "7")]
        Settings = 7,

        [EnumMember(Value = "8")]
        SaveResultsRestart = 8,

        [EnumMember(Value = "9")]
        SaveResults = 9,

        [EnumMember(Value = "10")]
        AutomaticSessionStart = 10,
    }
}
