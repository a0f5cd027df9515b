using System.Data;
using NHibernate.Dialect;

namespace RaceManagement.Core.Data.NHibernate
{
    /// <summary>
    /// The SQLite dialect with the column types the code's own SQL reads its values as. SQLite
    /// hands a column back as the .NET type its declared type names, and this NHibernate's
    /// dialect declares only the storage classes (INTEGER, TEXT), which come back as long and
    /// string. Here int columns are INT (read as int, and as the value of an enum), flags BOOL
    /// and dates DATETIME, as the queries of PrintNotificationsReport and
    /// GetUpcomingServiceItemsImpl read them.
    /// </summary>
    public class SQLiteColumnTypesDialect : SQLiteDialect
    {
        /// <summary>
        /// Called again when the dialect is configured, so the types are set here rather than
        /// in the constructor.
        /// </summary>
        protected override void RegisterColumnTypes()
        {
            base.RegisterColumnTypes();
            RegisterColumnType(DbType.Int32, "INT");
            RegisterColumnType(DbType.Boolean, "BOOL");
            RegisterColumnType(DbType.DateTime, "DATETIME");
        }
    }
}
