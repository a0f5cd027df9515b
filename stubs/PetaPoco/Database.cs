// Stand-in for the PetaPoco micro ORM (not served here): a database over an ADO.NET provider factory that runs SQL
// with positional @0, @1 ... arguments and maps result columns onto same-named properties.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace PetaPoco
{
    public class Database : IDisposable
    {
        private static readonly Regex PositionalParameter = new Regex(@"(?<![@\w])@(\d+)\b", RegexOptions.Compiled);

        private readonly DbConnection _connection;

        /// <summary>
        /// The connection is opened on first use and closed on Dispose. The mapper is not used.
        /// </summary>
        public Database(string connectionString, DbProviderFactory providerFactory, object defaultMapper)
        {
            _connection = providerFactory.CreateConnection();
            _connection.ConnectionString = connectionString;
        }

        /// <summary>
        /// PetaPoco runs a SQL that lacks SELECT (such as "WHERE ...") by building SELECT ... FROM
        /// T's table first, but this stub runs sql exactly as given.
        /// </summary>
        public List<T> Fetch<T>(string sql, params object[] args) where T : new()
        {
            using var cmd = CreateCommand(sql, args);
            using var reader = cmd.ExecuteReader();
            var properties = Enumerable.Range(0, reader.FieldCount)
                .Select(i => typeof(T).GetProperty(reader.GetName(i), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase))
                .ToArray();

            var result = new List<T>();
            while (reader.Read())
            {
                var poco = new T();
                for (var i = 0; i < properties.Length; i++)
                {
                    // A NULL column leaves the property at its default.
                    if (properties[i] != null && properties[i].CanWrite && !reader.IsDBNull(i))
                    {
                        properties[i].SetValue(poco, ConvertTo(reader.GetValue(i), properties[i].PropertyType));
                    }
                }

                result.Add(poco);
            }

            return result;
        }

        public T FirstOrDefault<T>(string sql, params object[] args) where T : new()
        {
            return Fetch<T>(sql, args).FirstOrDefault();
        }

        public int Execute(string sql, params object[] args)
        {
            using var cmd = CreateCommand(sql, args);
            return cmd.ExecuteNonQuery();
        }

        public void Dispose()
        {
            _connection.Dispose();
        }

        private DbCommand CreateCommand(string sql, object[] args)
        {
            if (_connection.State != ConnectionState.Open)
            {
                _connection.Open();
            }

            var cmd = _connection.CreateCommand();
            // Only numbered @0, @1 ... are rewritten. Unlike PetaPoco, there are no named @name
            // arguments, and an array argument is not expanded into a list.
            cmd.CommandText = PositionalParameter.Replace(sql, "@p$1");
            for (var i = 0; i < args.Length; i++)
            {
                var p = cmd.CreateParameter();
                p.ParameterName = "@p" + i;
                p.Value = args[i] == null ? DBNull.Value : args[i] is Enum ? Convert.ToInt64(args[i]) : args[i];
                cmd.Parameters.Add(p);
            }

            return cmd;
        }

        private static object ConvertTo(object value, Type propertyType)
        {
            var type = Nullable.GetUnderlyingType(propertyType) ?? propertyType;
            if (type.IsInstanceOfType(value))
            {
                return value;
            }

            // An enum property takes only a numeric column here. PetaPoco also parses a string
            // column into the enum by name, whereas this stub throws in Convert.ToInt64.
            return type.IsEnum ? Enum.ToObject(type, Convert.ToInt64(value)) : Convert.ChangeType(value, type);
        }
    }
}
