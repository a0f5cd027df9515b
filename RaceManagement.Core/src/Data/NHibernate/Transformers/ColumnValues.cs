using System;
using System.Collections.Generic;
using System.Globalization;

namespace RaceManagement.Core.Data.NHibernate.Transformers
{
    /// <summary>
    /// Reads the values of one row of a native SQL query by column name, converting the types
    /// SQLite hands back (integers as long, enums as their names, dates as text).
    /// </summary>
    internal class ColumnValues
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public ColumnValues(object[] tuple, string[] aliases)
        {
            for (var i = 0; i < aliases.Length && i < tuple.Length; i++)
            {
                _values[aliases[i]] = tuple[i] is DBNull ? null : tuple[i];
            }
        }

        public bool IsNull(string column) => !_values.TryGetValue(column, out var value) || value == null;

        public long Long(string column) => IsNull(column) ? 0 : Convert.ToInt64(_values[column], CultureInfo.InvariantCulture);

        public int Int(string column) => (int)Long(column);

        public int? NullableInt(string column) => IsNull(column) ? (int?)null : Int(column);

        public short? NullableShort(string column) => IsNull(column) ? (short?)null : (short)Long(column);

        public double Double(string column) => IsNull(column) ? 0 : Convert.ToDouble(_values[column], CultureInfo.InvariantCulture);

        public double? NullableDouble(string column) => IsNull(column) ? (double?)null : Double(column);

        public bool Bool(string column) => !IsNull(column) && Convert.ToBoolean(_values[column], CultureInfo.InvariantCulture);

        public string String(string column) => IsNull(column) ? null : Convert.ToString(_values[column], CultureInfo.InvariantCulture);

        public DateTime? DateTime(string column)
        {
            if (IsNull(column)) return null;
            var value = _values[column];
            return value is DateTime dateTime ? dateTime : System.DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Enums are stored by name; a number is read as the enum value.
        /// </summary>
        public T Enum<T>(string column) where T : struct
        {
            if (IsNull(column)) return default(T);
            var value = _values[column];
            return value is string name ? (T)System.Enum.Parse(typeof(T), name) : (T)System.Enum.ToObject(typeof(T), Convert.ToInt64(value, CultureInfo.InvariantCulture));
        }
    }
}
