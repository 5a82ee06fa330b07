/*
 * Opens the Database from configuration and copies a DataTable into a session temp table on a
 * given connection, then drops such tables again. DataTableToSqlTmpTable creates the table under a
 * new '#T' name, fills it row by row and returns that name. The caller must keep working on the
 * same open connection, because a '#' table is seen only by the session that made it, and must
 * pass the name to DropTable on that connection. SqlType and DbTypeOf keep each column's type in
 * step with its parameter type.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Microsoft.Practices.EnterpriseLibrary.Data.Sql;

namespace Torvoza.Core
{
    /// <summary>
    /// 数据库访问：连接、临时表
    /// </summary>
    public static class DatabaseService
    {
        /// <summary>
        /// The Database of the connection string named Kingshop in the program's App.config.
        /// </summary>
        public static Database NewDatabase()
        {
            // If the Kingshop entry is missing, the indexer returns null and reading
            // ConnectionString throws NullReferenceException.
            return new SqlDatabase(ConfigurationManager.ConnectionStrings["Kingshop"].ConnectionString);
        }

        /// <summary>
        /// A fresh session temp-table name, '#T' and 32 hex digits, usable bare and in brackets.
        /// </summary>
        public static string NewTempTableName()
        {
            return "#T" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Creates a temp table on conn with one column per DataColumn, inserts the rows and returns
        /// the table's name.
        /// </summary>
        public static string DataTableToSqlTmpTable(Database db, DbConnection conn, DataTable dt)
        {
            string table = NewTempTableName();
            // The bracketed column list is built once and reused by every row's INSERT.
            string columns = string.Join(",", dt.Columns.Cast<DataColumn>().Select(c => "[" + c.ColumnName + "]"));
            using (DbCommand cmd = db.GetSqlStringCommand("CREATE TABLE [" + table + "] ("
                + string.Join(",", dt.Columns.Cast<DataColumn>().Select(c => "[" + c.ColumnName + "] " + SqlType(c.DataType))) + ")"))
            {
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();
            }
            // Each row gets its own INSERT and command, so N rows take N round trips.
            foreach (DataRow row in dt.Rows)
            {
                StringBuilder values = new StringBuilder();
                using (DbCommand cmd = db.GetSqlStringCommand(""))
                {
                    for (int i = 0; i < dt.Columns.Count; i++)
                    {
                        values.Append(i == 0 ? "@P0" : ",@P" + i);
                        // Parameters are named P0, P1, … in column order, matching the VALUES list
                        // built alongside them.
                        db.AddInParameter(cmd, "P" + i, DbTypeOf(dt.Columns[i].DataType), row[i]);
                    }
                    cmd.CommandText = "INSERT INTO [" + table + "] (" + columns + ") VALUES (" + values + ")";
                    cmd.Connection = conn;
                    cmd.ExecuteNonQuery();
                }
            }
            return table;
        }

        /// <summary>
        /// Drops the table on conn when it exists.
        /// </summary>
        public static void DropTable(DbConnection conn, string table)
        {
            Database db = NewDatabase();
            using (DbCommand cmd = db.GetSqlStringCommand("IF OBJECT_ID(@Name) IS NOT NULL DROP TABLE [" + table + "]"))
            {
                // Temp tables live in tempdb, so OBJECT_ID needs the tempdb.. prefix to find them:
                // "#Tabc" is looked up as "tempdb..#Tabc", while other names are looked up as
                // given.
                db.AddInParameter(cmd, "Name", DbType.AnsiString, table.StartsWith("#") ? "tempdb.." + table : table);
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();
            }
        }

        private static string SqlType(Type type)
        {
            if (type == typeof(int) || type == typeof(short) || type == typeof(long)) return "INT";
            if (type == typeof(decimal) || type == typeof(double) || type == typeof(float)) return "DECIMAL(18,4)";
            if (type == typeof(DateTime)) return "DATETIME";
            if (type == typeof(bool)) return "BIT";
            // Any type not listed, for example Guid or string, becomes NVARCHAR(500); short and
            // long become INT, in the same way as DbTypeOf.
            return "NVARCHAR(500)";
        }

        private static DbType DbTypeOf(Type type)
        {
            if (type == typeof(int) || type == typeof(short) || type == typeof(long)) return DbType.Int32;
            if (type == typeof(decimal) || type == typeof(double) || type == typeof(float)) return DbType.Decimal;
            if (type == typeof(DateTime)) return DbType.DateTime;
            if (type == typeof(bool)) return DbType.Boolean;
            return DbType.String;
        }
    }
}
