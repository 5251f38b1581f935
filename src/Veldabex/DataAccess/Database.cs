using System;
using System.Configuration;
using System.Data;
using Npgsql;

namespace Veldabex.DataAccess
{
    /// <summary>
    /// The application's PostgreSQL database. Values are handed to the SQL as the parameters
    /// @p0, @p1, ... in the order given.
    /// </summary>
    public static class Database
    {
        public static string SqlConnString => ConfigurationManager.ConnectionStrings["Veldabex"].ConnectionString;

        public static DataTable Query(string sql, params object[] values)
        {
            using (var connection = new NpgsqlConnection(SqlConnString))
            using (var adapter = new NpgsqlDataAdapter(Command(connection, sql, values)))
            {
                var table = new DataTable();
                adapter.Fill(table);
                return table;
            }
        }

        /// <summary>
        /// The first value of the first row, or null when there is no row or the value is null.
        /// </summary>
        public static object Scalar(string sql, params object[] values)
        {
            var rows = Query(sql, values).Rows;
            return rows.Count == 0 || rows[0].IsNull(0) ? null : rows[0][0];
        }

        public static int Execute(string sql, params object[] values)
        {
            using (var connection = new NpgsqlConnection(SqlConnString))
            {
                connection.Open();
                return Command(connection, sql, values).ExecuteNonQuery();
            }
        }

        private static NpgsqlCommand Command(NpgsqlConnection connection, string sql, object[] values)
        {
            var command = new NpgsqlCommand(sql, connection);
            for (int i = 0; i < values.Length; i++)
            {
                command.Parameters.AddWithValue("p" + i, values[i] ?? DBNull.Value);
            }
            return command;
        }
    }

    public static class DbUtil
    {
        /// <summary>
        /// The column's value, or the type's default where it is null.
        /// </summary>
        public static T GetColumnValue<T>(DataRow row, string column)
        {
            return row.IsNull(column) ? default(T) : (T)row[column];
        }
    }
}
