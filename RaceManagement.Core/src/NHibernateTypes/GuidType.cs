/*
 * Converts a Guid to and from a 36-character text column, writing the hyphenated "D" form and
 * parsing it back on read.
 */
using System;
using NHibernate.SqlTypes;

namespace RaceManagement.Core.NHibernateTypes
{
    /// <summary>
    /// Stores a Guid as its 36-character text, e.g. "3f2504e0-4f89-11d3-9a0c-0305e82c3301".
    /// </summary>
    public class GuidType : UserTypeBase<Guid>
    {
        public GuidType() : base(SqlTypeFactory.GetString(36))
        {
        }

        protected override object ToColumn(object value) => ((Guid)value).ToString("D");

        /// <summary>
        /// A provider may already return a Guid; any other value is parsed as text, so malformed
        /// text makes Guid.Parse throw.
        /// </summary>
        protected override object FromColumn(object columnValue) =>
            columnValue is Guid guid ? guid : Guid.Parse(Convert.ToString(columnValue));
    }
}
