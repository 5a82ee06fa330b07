using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Torvoza.Fgs.DAL
{
    /// <summary>
    /// 客户（渠道）
    /// </summary>
    public static class Customer
    {
        /// <summary>
        /// The channel chain of a sale: the customer itself (应收增加: it owes the sending
        /// warehouse) and its parent channels (应付增加: their margin is owed to them), going up
        /// levels steps and stopping at the customer that owns the warehouse. A non-empty
        /// accountingName keeps only those rows.
        /// </summary>
        public static DataSet SelectParentChannel(Database db, DbConnection conn, DbTransaction tran, string warehouse_No, string customer_ID, int levels, string accountingName)
        {
            using (DbCommand cmd = db.GetSqlStringCommand(@"
WITH Chain AS (
    SELECT Customer_ID, ParentCustomer_ID, 0 AS Lvl FROM Customer WHERE Customer_ID = @Customer_ID
    UNION ALL
    SELECT B.Customer_ID, B.ParentCustomer_ID, A.Lvl + 1 FROM Chain A
    INNER JOIN Customer B ON B.Customer_ID = A.ParentCustomer_ID
    WHERE A.Lvl < @Levels AND B.Customer_ID <> ISNULL((SELECT Customer_ID FROM Warehouse WHERE Warehouse_No = @Warehouse_No), '')
)
SELECT AccountingName, Customer_ID FROM (
    SELECT CASE WHEN Lvl = 0 THEN '应收增加' ELSE '应付增加' END AS AccountingName, Customer_ID, Lvl FROM Chain
) A WHERE @AccountingName = '' OR AccountingName = @AccountingName ORDER BY Lvl"))
            {
                db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, customer_ID);
                db.AddInParameter(cmd, "Warehouse_No", DbType.AnsiString, warehouse_No);
                db.AddInParameter(cmd, "Levels", DbType.Int32, levels);
                db.AddInParameter(cmd, "AccountingName", DbType.String, accountingName ?? "");
                cmd.Connection = conn;
                return db.ExecuteDataSet(cmd, tran);
            }
        }
    }
}
