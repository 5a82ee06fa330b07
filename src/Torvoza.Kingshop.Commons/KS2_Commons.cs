using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Torvoza.Core;
using Torvoza.Fgs.DAL;

namespace Torvoza.Kingshop.Commons
{
    /// <summary>
    /// 电商公共方法：数据权限、版本
    /// </summary>
    public class KS2_Commons
    {
        /// <summary>
        /// Creates on conn a temp table (WareHouse_No) of the warehouses the user may see
        /// (UserWarehouseRight; '全部' means all) and returns its name.
        /// </summary>
        public string GetRightWarehouse(string userNo, DbConnection conn)
        {
            return CreateRightTable(conn, "WareHouse_No", "UserWarehouseRight", userNo);
        }

        /// <summary>
        /// True when the system option KS_Version is 3.0 (the 3.0 accounting layout).
        /// </summary>
        public static bool IsVersion30()
        {
            return Generic.GetOptions("KS_Version").Trim() == "3.0";
        }

        internal static string CreateRightTable(DbConnection conn, string column, string rightTable, string userNo)
        {
            Database db = DatabaseService.NewDatabase();
            string table = DatabaseService.NewTempTableName();
            using (DbCommand cmd = db.GetSqlStringCommand("SELECT DISTINCT " + column + " INTO [" + table + "] FROM " + rightTable + " WHERE UserNo = @UserNo"))
            {
                db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
                cmd.Connection = conn;
                cmd.ExecuteNonQueryForLog();
            }
            return table;
        }
    }
}
