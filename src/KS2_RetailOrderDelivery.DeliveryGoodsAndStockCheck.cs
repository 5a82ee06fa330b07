/*
 * Fetches the goods to deliver for a set of sortings, and checks stock by sorting ID or by retail
 * order ID. Each method loads the caller's DataSet into a SQL temp table on one open connection,
 * then runs its queries or delegates against that table. Because temp tables are bound to the
 * connection, every step has to share that connection. On failure the SQL text last built in the
 * shared StringBuilder is logged before the exception is rethrown.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Torvoza.Common.Dal;
using Torvoza.Fgs.DAL;

namespace Torvoza.Kingshop.NewDal
{
    public partial class KS2_RetailOrderDelivery
    {
        /// <summary>
        /// 配货出库用取得配货信息
        /// </summary>
        public ResultDataSet GetDeliveryGoods(DataSet dsFilter)
        {
            DbCommand dbCommand;
            Database db = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();
            ResultDataSet rds = new ResultDataSet();

            try
            {
                // Both batches below depend on temp tables created on this connection, so they
                // must run inside this using block in this order.
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    // The first table of dsFilter must carry a SortingID column, because the
                    // EXISTS filter below matches on it.
                    string strFilterTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dsFilter.Tables[0]);  //(传入DataSet)生成临时表，返回表名

                    // Two temp tables are used: the first holds the grouped rows with per-size
                    // columns, the second receives the result of p_GetColDataFromSize.
                    string untrasformTmpTable = DatabaseService.NewTempTableName();
                    string transformTmpTable = DatabaseService.NewTempTableName();

                    #region 展开记录集

                    sbSql.Length = 0;
                    sbSql.AppendLine(" SELECT a.RetailOrderID,a.SortingID,1 GoodsWeight");
                    sbSql.AppendLine("       ,b.Goods_no,c.ColorID,c.Long");
                    // Appends the per-size quantity columns, with intSizeCount setting how many
                    // are produced.
                    sbSql.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));  //尺码之和
                    sbSql.AppendLine(" INTO " + untrasformTmpTable);
                    sbSql.AppendLine(" FROM Sorting a LEFT JOIN SortingGoods b ON a.SortingID = b.SortingID");
                    sbSql.AppendLine("                INNER JOIN SortingDetail c ON b.SortingGoodsID=c.SortingGoodsID");
                    // A sorting is included only if its ID appears in the filter table. Duplicate
                    // IDs in the filter do not duplicate rows, because EXISTS only tests for a
                    // match.
                    sbSql.AppendLine(" WHERE EXISTS (SELECT 1 FROM [" + strFilterTable + "] WHERE SortingID = A.SortingID) ");
                    sbSql.AppendLine(" GROUP BY a.RetailOrderID,a.SortingID");
                    sbSql.AppendLine("         ,b.Goods_no,c.ColorID,c.Long");

                    // Sent in the same batch as the SELECT INTO, so the procedure runs only after
                    // the first temp table has been filled.
                    sbSql.AppendLine(" EXEC p_GetColDataFromSize '" + untrasformTmpTable + "','" + transformTmpTable + "'");

                    using (dbCommand = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCommand.Connection = conn;
                        Tool.ExecuteNonQueryForLog(dbCommand);
                    }

                    #endregion

                    #region 汇总


                    // The summary reads Size and Quantity columns from the procedure's output
                    // table and sums Quantity per sorting, goods, color, Long and size.
                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT a.SortingID,a.Goods_No,g.Goods_Name,a.ColorID,vgc.Color,a.Long,a.Size");
                    sbSql.AppendLine("      ,SUM(a.Quantity) Quantity,isnull(g.HelpRemember,'') HelpRemember");
                    sbSql.AppendLine("FROM " + transformTmpTable + " a INNER JOIN Goods g ON a.Goods_No=g.Goods_No ");
                    // The inner joins drop any row whose goods or color has no match in Goods or
                    // vGoodsColor.
                    sbSql.AppendLine("                         INNER JOIN vGoodsColor vgc ON a.Goods_NO=vgc.Goods_NO AND a.ColorID=vgc.ColorID");
                    sbSql.AppendLine("GROUP BY a.SortingID,a.Goods_No,g.Goods_Name,a.ColorID,vgc.Color,a.Long,a.Size,isnull(g.HelpRemember,'')");

                    using (dbCommand = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCommand.Connection = conn;

                        rds.Result = db.ExecuteDataSet(dbCommand);
                    }

                    #endregion
                }

                return rds;
            }
            catch (Exception ex)
            {
                // sbSql holds whichever statement was being built when the error occurred, so the
                // log shows the failing SQL.
                Log.Instance.SaveLog("KS2_RetailOrderDelivery(GetDeliveryGoods)",ex, sbSql.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 根据分拣单单号，检查库存
        /// </summary>
        /// <param name="dsSortingID">仅包含单号</param>
        public System.Data.DataTable GetCheckStockResult(DataSet dsSortingID)
        {
            Database db = DatabaseService.NewDatabase();
            DbConnection conn = null;

            StringBuilder sbSql = new StringBuilder();

            try
            {
                conn = db.CreateConnection();
                conn.Open();
                // The connection is opened by hand rather than in a using block, and the finally
                // clause below closes it after CheckStock returns, so the temp table stays alive
                // for the whole check.
                string strFilterTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dsSortingID.Tables[0]); //(传入DataSet)生成临时表，返回表名
                // The filter table must contain a SortingID column for this clustered index to be
                // created.
                Tool.CreateClusteredIndex(db, conn, sbSql, strFilterTable, "SortingID");

                // sbSql is passed by ref so the SQL that CheckStock builds is still available to
                // the catch block for logging.
                return CheckStock(db, conn, ref sbSql, strFilterTable);
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_RetailOrderDelivery(CheckStock)",ex, sbSql.ToString());
                throw ex;
            }
            finally
            {
                // If CreateConnection threw, conn is still null and there is nothing to close.
                if (conn != null)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// 根据订单单号，检查库存
        /// </summary>
        /// <param name="dsRetailOrder">仅包含单号</param>
        public System.Data.DataTable GetCheckCustomerStockResult(DataSet dsRetailOrder)
        {
            Database db = DatabaseService.NewDatabase();
            DbConnection conn = null;

            StringBuilder sbSql = new StringBuilder();

            try
            {
                conn = db.CreateConnection();
                conn.Open();
                string strFilterTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dsRetailOrder.Tables[0]); //(传入DataSet)生成临时表，返回表名
                // This mirrors GetCheckStockResult but keys the filter table on RetailOrderID, so
                // the input table must contain that column.
                Tool.CreateClusteredIndex(db, conn, sbSql, strFilterTable, "RetailOrderID");

                // CheckCustomerStock works against the open connection and the indexed temp table,
                // and fills sbSql for error logging.
                return CheckCustomerStock(db, conn, ref sbSql, strFilterTable);
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_RetailOrderDelivery(GetCheckCustomerStockResult)", ex, sbSql.ToString());
                throw ex;
            }
            finally
            {
                if (conn != null)
                {
                    conn.Close();
                }
            }
        }
    }
}
