using System;
using System.Data;
using System.Data.Common;
using NHibernate.Engine;
using NHibernate.SqlTypes;
using NHibernate.UserTypes;

namespace RaceManagement.Core.NHibernateTypes
{
    /// <summary>
    /// Shared plumbing for the user types that store a value in one column: subclasses say how a
    /// value becomes the column value and back. Values are treated as immutable, so a changed
    /// property must be given a new value to be saved.
    /// </summary>
    public abstract class UserTypeBase<T> : IUserType
    {
        private readonly SqlType _sqlType;

        protected UserTypeBase(SqlType sqlType)
        {
            _sqlType = sqlType;
        }

        public SqlType[] SqlTypes => new[] { _sqlType };

        public virtual Type ReturnedType => typeof(T);

        public virtual bool IsMutable => false;

        /// <summary>
        /// The value for a null column.
        /// </summary>
        protected virtual object NullValue => null;

        protected abstract object ToColumn(object value);

        protected abstract object FromColumn(object columnValue);

        public new virtual bool Equals(object x, object y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x == null || y == null) return false;
            return object.Equals(ToColumn(x), ToColumn(y));
        }

        public int GetHashCode(object x)
        {
            return x == null ? 0 : (ToColumn(x)?.GetHashCode() ?? 0);
        }

        public object NullSafeGet(DbDataReader rs, string[] names, ISessionImplementor session, object owner)
        {
            var ordinal = rs.GetOrdinal(names[0]);
            return rs.IsDBNull(ordinal) ? NullValue : FromColumn(rs.GetValue(ordinal));
        }

        public void NullSafeSet(DbCommand cmd, object value, int index, ISessionImplementor session)
        {
            var column = value == null ? null : ToColumn(value);
            cmd.Parameters[index].Value = column ?? DBNull.Value;
        }

        public object DeepCopy(object value)
        {
            return value == null ? null : FromColumn(ToColumn(value));
        }

        public object Replace(object original, object target, object owner) => DeepCopy(original);

        public object Assemble(object cached, object owner) => DeepCopy(cached);

        public object Disassemble(object value) => DeepCopy(value);
    }
}
