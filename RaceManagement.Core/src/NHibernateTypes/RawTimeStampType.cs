using System;
using System.Data;
using NHibernate.SqlTypes;
using ObriNo.Core.Model;

namespace RaceManagement.Core.NHibernateTypes
{
    /// <summary>
    /// Stores a RawTimeStamp as its milliseconds in an integer column.
    /// </summary>
    public class RawTimeStampType : UserTypeBase<RawTimeStamp>
    {
        public RawTimeStampType() : base(SqlTypeFactory.Int64)
        {
        }

        protected override object ToColumn(object value) => ((RawTimeStamp)value).LongValue;

        protected override object FromColumn(object columnValue) => new RawTimeStamp(Convert.ToInt64(columnValue));
    }
}
