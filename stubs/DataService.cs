// Stand-in for the product's data service library: the stand-ins' own helper over PostgreSQL
// (Npgsql), on the connection string that Program binds as ConnectionStrings:DefaultConnection.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;
using CommonServiceLocator;
using Microsoft.Extensions.Configuration;
using Npgsql;

namespace Cybevex.Data.Service
{
    public static class DataService
    {
        /// <summary>
        /// Values are bound in order as @p0, @p1, ...; null and DateTime.MinValue are stored as NULL.
        /// </summary>
        private static NpgsqlCommand Command(NpgsqlConnection connection, string sql, object[] values)
        {
            var command = new NpgsqlCommand(sql, connection);
            for (int i = 0; i < values.Length; i++)
            {
                var value = values[i] is DateTime date && date == DateTime.MinValue ? null : values[i];
                command.Parameters.AddWithValue("p" + i, value ?? DBNull.Value);
            }

            return command;
        }

        private static NpgsqlConnection Open()
        {
            var config = ServiceLocator.Current.GetInstance<IConfigurationRoot>();
            var connection = new NpgsqlConnection(config.GetConnectionString("DefaultConnection"));
            connection.Open();
            return connection;
        }

        public static int Execute(string sql, params object[] values)
        {
            using (var connection = Open())
            using (var command = Command(connection, sql, values))
            {
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The first column of the first row; null when there is no row or the value is NULL.
        /// </summary>
        public static object Scalar(string sql, params object[] values)
        {
            using (var connection = Open())
            using (var command = Command(connection, sql, values))
            {
                var value = command.ExecuteScalar();
                return value == DBNull.Value ? null : value;
            }
        }

        /// <summary>
        /// The reader closes its connection when it is disposed.
        /// </summary>
        public static DbDataReader Reader(string sql, params object[] values)
        {
            return Command(Open(), sql, values).ExecuteReader(CommandBehavior.CloseConnection);
        }

        public static async Task<DbDataReader> ReaderAsync(string sql, params object[] values)
        {
            return await Command(Open(), sql, values).ExecuteReaderAsync(CommandBehavior.CloseConnection);
        }

        public static List<T> Query<T>(Func<DbDataReader, T> map, string sql, params object[] values)
        {
            var rows = new List<T>();
            using (var reader = Reader(sql, values))
            {
                while (reader.Read())
                {
                    rows.Add(map(reader));
                }
            }

            return rows;
        }

        public static DateTime Date(object value)
        {
            return value == DBNull.Value ? DateTime.MinValue : (DateTime)value;
        }
    }
}
