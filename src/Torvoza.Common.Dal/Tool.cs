/*
 * Runs commands so that a failing statement is logged with its SQL text before the exception goes
 * on, and builds CREATE INDEX statements, for example on temp tables. Every index overload passes
 * into one private CreateIndex, which writes the statement into the caller's StringBuilder and
 * runs it through ExecuteNonQueryForLog on the given connection and optional transaction. The size
 * count and the procedure check are read through Fgs.DAL.Generic.
 */
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// 执行 SQL 并记录出错的 SQL；临时表索引
    /// </summary>
    public static class Tool
    {
        /// <summary>
        /// Runs the command on the command's connection and transaction; a failure is logged with the
        /// SQL and rethrown.
        /// </summary>
        public static int ExecuteNonQueryForLog(this DbCommand cmd)
        {
            // An extension method, so callers write cmd.ExecuteNonQueryForLog(); the command must
            // already carry its connection, and its transaction if one is used.
            return Logged("Tool.ExecuteNonQueryForLog", cmd, cmd.ExecuteNonQuery);
        }

        public static object ExecuteScalarForLog(DbCommand cmd)
        {
            return Logged("Tool.ExecuteScalarForLog", cmd, cmd.ExecuteScalar);
        }

        /// <summary>
        /// Every result set of the command, run on its connection (and trans when given).
        /// </summary>
        public static DataSet ExecuteQueryForLog(Database db, DbCommand cmd, DbTransaction trans)
        {
            return Logged("Tool.ExecuteQueryForLog", cmd, () => trans == null ? db.ExecuteDataSet(cmd) : db.ExecuteDataSet(cmd, trans));
        }

        public static void CreateIndex(Database db, DbConnection conn, StringBuilder sb, string table, string column)
        {
            // The index name is derived from its parts: table Orders and column BillID give
            // IX_Orders_BillID, so indexing the same column twice fails because that name already
            // exists.
            CreateIndex(db, conn, null, sb, "NONCLUSTERED", table, "IX_" + table + "_" + column, column);
        }

        public static void CreateIndex(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, string table, string column)
        {
            CreateIndex(db, conn, trans, sb, "NONCLUSTERED", table, "IX_" + table + "_" + column, column);
        }

        public static void CreateClusteredIndex(Database db, DbConnection conn, StringBuilder sb, string table, string column)
        {
            CreateIndex(db, conn, null, sb, "CLUSTERED", table, "IX_" + table + "_" + column, column);
        }

        /// <summary>
        /// columns goes in unquoted, so it can list several columns such as "A,B" or add ASC or
        /// DESC.
        /// </summary>
        public static void CreateClusteredIndex(Database db, DbConnection conn, StringBuilder sb, string table, string indexName, string columns)
        {
            CreateIndex(db, conn, null, sb, "CLUSTERED", table, indexName, columns);
        }

        public static void CreateClusteredIndex(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, string table, string column)
        {
            CreateIndex(db, conn, trans, sb, "CLUSTERED", table, "IX_" + table + "_" + column, column);
        }

        /// <summary>
        /// 尺码字段数
        /// </summary>
        public static int GetSizeCount()
        {
            return Torvoza.Fgs.DAL.Generic.GetMaxSizeCount();
        }

        public static bool ExistsProcedure(string name)
        {
            // LIKE lets % and _ in name act as wildcards; the result is true when at least one
            // procedure matches.
            return ConvertService.ConvertToInt(Torvoza.Fgs.DAL.Generic.Scalar("SELECT COUNT(1) FROM INFORMATION_SCHEMA.ROUTINES WHERE ROUTINE_TYPE = 'PROCEDURE' AND ROUTINE_NAME LIKE @Name", "Name", name)) > 0;
        }

        /// <summary>
        /// Logs the source label, the exception and the command text, then uses a bare throw so the
        /// caller gets the original exception and stack trace.
        /// </summary>
        private static T Logged<T>(string source, DbCommand cmd, System.Func<T> execute)
        {
            try
            {
                return execute();
            }
            catch (System.Exception ex)
            {
                Log.Instance.SaveLog(source, ex, cmd.CommandText);
                throw;
            }
        }

        /// <summary>
        /// Builds the statement in sb (its text is replaced) and runs it on conn.
        /// </summary>
        private static void CreateIndex(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, string kind, string table, string indexName, string columns)
        {
            // Clearing sb first lets callers reuse one builder; afterwards it still holds the last
            // CREATE INDEX text.
            sb.Length = 0;
            // Brackets let a '#' temp-table name through, e.g. CREATE NONCLUSTERED INDEX
            // [IX_#T1_ID] ON [#T1] (ID).
            sb.AppendFormat("CREATE {0} INDEX [{1}] ON [{2}] ({3})", kind, indexName, table, columns);
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                cmd.ExecuteNonQueryForLog();
            }
        }
    }
}
