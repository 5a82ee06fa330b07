using System;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// 错误日志：写入 ErrorLog 表
    /// </summary>
    public class Log
    {
        public static readonly Log Instance = new Log();

        /// <summary>
        /// Stores the error and the SQL on a connection of its own, so the entry stays when the
        /// caller's transaction is rolled back. A log that can't be written goes to the trace.
        /// </summary>
        public void SaveLog(string source, Exception ex, string sql)
        {
            try
            {
                Database db = DatabaseService.NewDatabase();
                using (DbConnection conn = db.CreateConnection())
                using (DbCommand cmd = db.GetSqlStringCommand("INSERT INTO ErrorLog(LogTime, Source, Message, SqlText) VALUES(GETDATE(), @Source, @Message, @SqlText)"))
                {
                    conn.Open();
                    cmd.Connection = conn;
                    db.AddInParameter(cmd, "Source", DbType.String, source);
                    db.AddInParameter(cmd, "Message", DbType.String, ex == null ? "" : ex.ToString());
                    db.AddInParameter(cmd, "SqlText", DbType.String, sql);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception logError)
            {
                Trace.WriteLine(source + ": " + ex + "\n" + sql + "\n" + logError);
            }
        }
    }
}
