using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Fgs.DAL
{
    /// <summary>
    /// 通用：系统参数、表和字段是否存在、尺码数、单号
    /// </summary>
    public static class Generic
    {
        /// <summary>
        /// The value of a system option (table Options), "" when it is not set.
        /// </summary>
        public static string GetOptions(string name)
        {
            return ConvertService.ConvertToString(Scalar("SELECT Data FROM Options WHERE Name = @Name", "Name", name));
        }

        public static string GetOptions(Database db, DbConnection conn, string name)
        {
            using (DbCommand cmd = db.GetSqlStringCommand("SELECT Data FROM Options WHERE Name = @Name"))
            {
                cmd.Connection = conn;
                db.AddInParameter(cmd, "Name", DbType.AnsiString, name);
                return ConvertService.ConvertToString(cmd.ExecuteScalar());
            }
        }

        public static bool ExistsTable(string table)
        {
            return ConvertService.ConvertToInt(Scalar("SELECT COUNT(1) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME LIKE @Table", "Table", table)) > 0;
        }

        public static bool ExistColumn(string table, string column)
        {
            return ConvertService.ConvertToInt(Scalar("SELECT COUNT(1) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME LIKE @Table AND COLUMN_NAME LIKE @Column"
                , "Table", table, "Column", column)) > 0;
        }

        /// <summary>
        /// The largest number of sizes of one size class, i.e. how many size columns S1..Sn are in
        /// use.
        /// </summary>
        public static int GetMaxSizeCount()
        {
            return ConvertService.ConvertToInt(Scalar("SELECT ISNULL(MAX(SizeCount), 0) FROM (SELECT COUNT(1) AS SizeCount FROM SizeClass GROUP BY Size_Class) A"));
        }

        /// <summary>
        /// The next bill number of the table, reserved by pn_GetMaxBillIdByCustomerID on a
        /// connection of its own, so it never repeats a number handed out before.
        /// </summary>
        public static string GetNewBillNo(string pre, string tableName, string fieldName, string customer_ID)
        {
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                return Torvoza.Kingshop.NewDal.KS2_RetailOrderDelivery.GetNewBillNo(conn, db, pre, tableName, fieldName, customer_ID, 1);
            }
        }

        /// <summary>
        /// Runs a query on a connection of its own; the arguments are parameter names and values.
        /// </summary>
        internal static object Scalar(string sql, params object[] parameters)
        {
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            using (DbCommand cmd = db.GetSqlStringCommand(sql))
            {
                conn.Open();
                cmd.Connection = conn;
                for (int i = 0; i < parameters.Length; i += 2)
                {
                    db.AddInParameter(cmd, (string)parameters[i], DbType.AnsiString, parameters[i + 1]);
                }
                return cmd.ExecuteScalar();
            }
        }
    }
}
