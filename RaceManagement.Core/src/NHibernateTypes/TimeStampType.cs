using System;
using NHibernate.SqlTypes;
using ObriNo.Core.Model;

namespace RaceManagement.Core.NHibernateTypes
{
    /// <summary>
    /// Stores a TimeStamp as its milliseconds in an integer column.
    /// </summary>
    public class TimeStampType : UserTypeBase<TimeStamp>
    {
        public TimeStampType() : base(SqlTypeFactory.Int64)
        {
        }

        protected override object ToColumn(object value) => ((TimeStamp)value).LongValue;

        protected override object FromColumn(object columnValue) => new TimeStamp(Convert.ToInt64(columnValue));
    }
}
