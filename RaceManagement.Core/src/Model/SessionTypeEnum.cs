using RaceManagement.Core.Model.SessionTypes;

namespace RaceManagement.Core.Model
{
    /// <summary>
    /// Ids of the stored session types, as callers compare SessionType.Id with them. Practice,
    /// Qualifying, TimedRace (race), Heat and Final are the ids ObriNo.Core.Enums.SessionType and
    /// SessionTypeBase name; FinalB is the other final id Session checks (6); the rest take the
    /// next free ids. The session list names the race and timed types HeatB and Grid, so those
    /// are the same ids as TimedRace and Timed.
    /// </summary>
    public static class SessionTypeEnum
    {
        public const int Practice = SessionTypeBase.PRACTICE;
        public const int Qualifying = 2;
        public const int TimedRace = 3;
        public const int Heat = SessionTypeBase.RACING;
        public const int HeatA = Heat;
        public const int HeatB = TimedRace;
        public const int FinalB = 6;
        public const int Final = SessionTypeBase.FINAL;
        public const int Timed = 8;
        public const int Grid = Timed;
        public const int Warmup = 10;
        public const int Quickfire = 11;
        public const int Transition = 12;
    }
}
