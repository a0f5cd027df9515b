using System;
using NHibernate.SqlTypes;
using ObriNo.Core.Model;

namespace RaceManagement.Core.NHibernateTypes
{
    /// <summary>
    /// Stores a SessionDuration as "h-m-s:laps", the form SessionDuration.TryParseDbValue reads:
    /// 1h30m is "1-30-0:0" and 15 laps "0-0-0:15". A value that does not parse reads as null.
    /// </summary>
    public class SessionDurationType : UserTypeBase<SessionDuration>
    {
        public SessionDurationType() : base(SqlTypeFactory.GetString(50))
        {
        }

        protected override object ToColumn(object value)
        {
            var duration = (SessionDuration)value;
            var time = duration.Time;
            var laps = duration.Units == SessionDuration.Unit.Time ? 0 : duration.Laps;
            return $"{(int)time.TotalHours}-{time.Minutes}-{time.Seconds}:{laps}";
        }

        protected override object FromColumn(object columnValue)
        {
            return SessionDuration.TryParseDbValue(Convert.ToString(columnValue), out var duration) ? duration : null;
        }
    }
}
