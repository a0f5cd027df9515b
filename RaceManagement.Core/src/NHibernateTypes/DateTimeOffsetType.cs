using System;
using System.Globalization;
using NHibernate.SqlTypes;

namespace RaceManagement.Core.NHibernateTypes
{
    /// <summary>
    /// Stores a DateTimeOffset as round-trip text ("o" format), so the offset is kept.
    /// </summary>
    public class DateTimeOffsetType : UserTypeBase<DateTimeOffset>
    {
        public DateTimeOffsetType() : base(SqlTypeFactory.GetString(40))
        {
        }

        protected override object ToColumn(object value) => ((DateTimeOffset)value).ToString("o", CultureInfo.InvariantCulture);

        protected override object FromColumn(object columnValue) =>
            columnValue is DateTimeOffset offset ? offset : DateTimeOffset.Parse(Convert.ToString(columnValue), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
    }
}
