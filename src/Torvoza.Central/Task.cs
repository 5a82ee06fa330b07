/*
 * Inserts one pending task row (Status 0, server time) on the caller's connection and transaction
 * and returns its new identity, so the task commits or rolls back with the caller's work.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Central
{
    /// <summary>
    /// 中台任务：写入任务表 CentralTask，提交后由中台执行
    /// </summary>
    public static class Task
    {
        public enum TaskType
        {
            Normal
        }

        /// <summary>
        /// Queues a task in the caller's transaction and returns its id.
        /// </summary>
        public static int AddTask(Database db, DbConnection conn, DbTransaction trans, string taskKind, string billID, TaskType taskType)
        {
            // SCOPE_IDENTITY in the same batch returns the id made by this insert only, not one
            // made by a trigger; ConvertToInt truncates the decimal it returns.
            using (DbCommand cmd = db.GetSqlStringCommand("INSERT INTO CentralTask(TaskKind, BillID, TaskType, Status, InputTime) VALUES(@TaskKind, @BillID, @TaskType, 0, GETDATE())"
                + " SELECT SCOPE_IDENTITY()"))
            {
                db.AddInParameter(cmd, "TaskKind", DbType.AnsiString, taskKind);
                db.AddInParameter(cmd, "BillID", DbType.String, billID);
                // The enum goes in as its int value, so Normal is stored as 0.
                db.AddInParameter(cmd, "TaskType", DbType.Int32, (int)taskType);
                cmd.Connection = conn;
                cmd.Transaction = trans;
                return ConvertService.ConvertToInt(cmd.ExecuteScalar());
            }
        }
    }
}
