using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using NHibernate.SqlTypes;

namespace RaceManagement.Core.NHibernateTypes
{
    /// <summary>
    /// Stores a list in one column as a JSON array, e.g. ["Ann","Bob"]. A null column reads as an
    /// empty list. Lists are mutable, so NHibernate compares them by their JSON to spot changes.
    /// </summary>
    public class ListToColumnUserType<T> : UserTypeBase<List<T>>
    {
        public ListToColumnUserType() : base(SqlTypeFactory.GetStringClob(int.MaxValue))
        {
        }

        public override bool IsMutable => true;

        protected override object NullValue => new List<T>();

        protected override object ToColumn(object value) => JsonConvert.SerializeObject(value);

        protected override object FromColumn(object columnValue)
        {
            var json = Convert.ToString(columnValue);
            return string.IsNullOrWhiteSpace(json) ? new List<T>() : JsonConvert.DeserializeObject<List<T>>(json) ?? new List<T>();
        }
    }

    /// <summary>
    /// Stores a list in one column through the given serializer.
    /// </summary>
    public class StringListToColumnUserType<T, TSerializer> : UserTypeBase<IList<T>>
        where TSerializer : IItemSerializer<T>, new()
    {
        private readonly TSerializer _serializer = new TSerializer();

        public StringListToColumnUserType() : base(SqlTypeFactory.GetStringClob(int.MaxValue))
        {
        }

        public override bool IsMutable => true;

        protected override object NullValue => new List<T>();

        protected override object ToColumn(object value) => _serializer.Serialize((IList<T>)value);

        protected override object FromColumn(object columnValue) => _serializer.Deserialize(Convert.ToString(columnValue));
    }
}
