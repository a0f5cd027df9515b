using System;
using System.Linq;
using NHibernate.SqlTypes;

namespace RaceManagement.Core.NHibernateTypes
{
    /// <summary>
    /// Stores an int array as comma separated text: {1, 4, 7} is "1,4,7". An empty array is stored
    /// as null and a null column reads as an empty array.
    /// </summary>
    public class IntArrayToColumnUserType : UserTypeBase<int[]>
    {
        public IntArrayToColumnUserType() : base(SqlTypeFactory.GetString(4000))
        {
        }

        protected override object NullValue => new int[0];

        protected override object ToColumn(object value)
        {
            var array = (int[])value;
            return array.Length == 0 ? null : string.Join(",", array);
        }

        protected override object FromColumn(object columnValue)
        {
            return Convert.ToString(columnValue)
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => int.Parse(x.Trim()))
                .ToArray();
        }
    }

    /// <summary>
    /// As IntArrayToColumnUserType, for a column that cannot be null: an empty array is stored as
    /// empty text.
    /// </summary>
    public class IntArrayToNotNullableColumnUserType : IntArrayToColumnUserType
    {
        protected override object ToColumn(object value)
        {
            return base.ToColumn(value) ?? string.Empty;
        }
    }
}
