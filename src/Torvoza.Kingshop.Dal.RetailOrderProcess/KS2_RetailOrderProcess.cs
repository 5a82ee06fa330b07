using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Torvoza.DataTableEx;

namespace Torvoza.Kingshop.Dal.RetailOrderProcess
{
    /// <summary>
    /// 零售订单处理
    /// </summary>
    public class KS2_RetailOrderProcess
    {
        /// <summary>
        /// Keyword search on an encrypting platform: with a condition row "{prefix}Keyword" (the
        /// keyword as that platform encrypts it), appends an OR on the order's encrypted receiver
        /// name, address and mobile.
        /// </summary>
        public static void GetWhereSqlByEncrypt(StringBuilder sb, DataTable findCondition, int platformID, string prefix)
        {
            if (findCondition.FirstRow("ID='" + prefix + "Keyword'") != null)
            {
                sb.AppendFormat("OR (A.PlatformID = {0} AND (A.ReceiverNameEncrypt = @{1}Keyword OR A.ReceiverAddressEncrypt = @{1}Keyword OR A.ReceiverMobile = @{1}Keyword))", platformID, prefix);
                sb.AppendLine();
            }
        }

        /// <summary>
        /// The parameter of GetWhereSqlByEncrypt's condition, under the same row test.
        /// </summary>
        public static void SetEncryptWhereSqlParamete(Database db, DataTable findCondition, DbCommand cmd, string prefix)
        {
            DataRow row = findCondition.FirstRow("ID='" + prefix + "Keyword'");
            if (row != null)
            {
                db.AddInParameter(cmd, prefix + "Keyword", DbType.AnsiString, ConvertService.ConvertToString(row["Data"]));
            }
        }

        /// <summary>
        /// Puts an order back to its state before picking, in one transaction: its unshipped
        /// picking lists and their goods links go, OperatorStatusID returns to 0, and the restore
        /// is noted in the remark log.
        /// </summary>
        public bool RestoreRetailOrder(string retailOrderID, string userNo)
        {
            return Execute(@"
DELETE C FROM SortingDetail C INNER JOIN SortingGoods B ON B.SortingGoodsID = C.SortingGoodsID INNER JOIN Sorting A ON A.SortingID = B.SortingID
WHERE A.RetailOrderID = @RetailOrderID AND ISNULL(A.Flag, 0) = 0
DELETE B FROM SortingGoods B INNER JOIN Sorting A ON A.SortingID = B.SortingID WHERE A.RetailOrderID = @RetailOrderID AND ISNULL(A.Flag, 0) = 0
DELETE FROM Sorting WHERE RetailOrderID = @RetailOrderID AND ISNULL(Flag, 0) = 0
DELETE FROM KS2_SortingTemp WHERE RetailOrderID = @RetailOrderID
UPDATE KS2_RetailOrder SET OperatorStatusID = 0 WHERE RetailOrderID = @RetailOrderID
INSERT INTO KS2_RetailOrderRemarkLog(AutoID, RetailOrderID, Remark, Operator, ModifyTime) VALUES(NEWID(), @RetailOrderID, '还原', @Operator, GETDATE())"
                , retailOrderID, "Operator", DbType.String, userNo) > 0;
        }

        /// <summary>
        /// Sets one column of the order.
        /// </summary>
        public int UpdateFieldByID(string retailOrderID, string fieldName, bool value)
        {
            return Execute("UPDATE KS2_RetailOrder SET [" + fieldName + "] = @Value WHERE RetailOrderID = @RetailOrderID", retailOrderID, "Value", DbType.Boolean, value);
        }

        private static int Execute(string sql, string retailOrderID, string name, DbType type, object value)
        {
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            using (DbCommand cmd = db.GetSqlStringCommand(sql))
            {
                conn.Open();
                using (DbTransaction trans = conn.BeginTransaction())
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                    db.AddInParameter(cmd, name, type, value);
                    int rows = cmd.ExecuteNonQuery();
                    trans.Commit();
                    return rows;
                }
            }
        }
    }
}
