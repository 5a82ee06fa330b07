using System.Configuration;
using System.Data;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Before each test class, re-creates the configured database from the template that test.sh
    /// builds (db/schema.sql + tests/seed.sql); tests add only what their case needs.
    /// </summary>
    public class TestDatabase
    {
        public TestDatabase()
        {
            var target = new NpgsqlConnectionStringBuilder(ConnectionString);
            NpgsqlConnection.ClearAllPools();
            var admin = new NpgsqlConnectionStringBuilder(ConnectionString) { Database = "postgres", Pooling = false };
            Execute(admin.ConnectionString, $"DROP DATABASE IF EXISTS {target.Database} WITH (FORCE)");
            Execute(admin.ConnectionString, $"CREATE DATABASE {target.Database} TEMPLATE {target.Database}_template");
        }

        public static string ConnectionString => ConfigurationManager.ConnectionStrings["Kingshop"].ConnectionString;

        /// <summary>Runs SQL (PostgreSQL) on the test database.</summary>
        public static void Sql(string sql) => Execute(ConnectionString, sql);

        /// <summary>The rows of a PostgreSQL query on the test database.</summary>
        public static DataTable Rows(string sql)
        {
            using (var conn = new NpgsqlConnection(ConnectionString))
            using (var adapter = new NpgsqlDataAdapter(sql, conn))
            {
                var table = new DataTable();
                adapter.Fill(table);
                return table;
            }
        }

        /// <summary>A DataSet of one table with one column of the given values, as callers hand ids in.</summary>
        public static DataSet Ids(string column, params string[] values)
        {
            var ds = new DataSet();
            DataTable table = ds.Tables.Add();
            table.Columns.Add(column);
            foreach (string value in values)
            {
                table.Rows.Add(value);
            }
            return ds;
        }

        public static object Scalar(string sql)
        {
            DataTable table = Rows(sql);
            return table.Rows.Count == 0 ? null : table.Rows[0][0];
        }

        private static void Execute(string connectionString, string sql)
        {
            using (var conn = new NpgsqlConnection(connectionString))
            using (var cmd = new NpgsqlCommand(sql, conn))
            {
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }
    }
}
