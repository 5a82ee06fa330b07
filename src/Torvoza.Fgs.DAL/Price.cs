using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Torvoza.Core;

namespace Torvoza.Fgs.DAL
{
    /// <summary>
    /// 价格
    /// </summary>
    public static class Price
    {
        /// <summary>
        /// Builds, on the transaction's connection, a temp table with the customer's prices
        /// (CustomerPrice) of the goods in goodsTable: Goods_No, BuPrice, PuPrice, QiPrice,
        /// MaiPrice, one row per goods; returns its name.
        /// </summary>
        public static string GetPriceTableByBatch(Database db, DbTransaction tran, string customer_ID, string goodsTable)
        {
            string table = DatabaseService.NewTempTableName();
            using (DbCommand cmd = db.GetSqlStringCommand("SELECT A.Goods_No, MAX(B.BuPrice) AS BuPrice, MAX(B.PuPrice) AS PuPrice, MAX(B.QiPrice) AS QiPrice, MAX(B.MaiPrice) AS MaiPrice"
                + " INTO [" + table + "] FROM [" + goodsTable + "] A"
                + " LEFT JOIN CustomerPrice B ON B.Goods_No = A.Goods_No AND B.Customer_ID = @Customer_ID GROUP BY A.Goods_No"))
            {
                db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, customer_ID);
                cmd.Connection = tran.Connection;
                cmd.Transaction = tran;
                cmd.ExecuteNonQueryForLog();
            }
            return table;
        }
    }
}
