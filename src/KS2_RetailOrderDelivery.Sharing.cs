/*
 * For each retail order on a delivery table, reads the owner's policy option and, unless that
 * option is set, has a stored procedure fill a temp table with per-line sharing amounts. It then
 * builds up to two charge documents from that table, one for shipper sharing and one for VIP
 * attributor sharing, and queues a "charge" task for each. All steps use the caller's connection
 * and transaction and reuse the shared builder sb, which is cleared before each query. The short
 * overload of AddShopLoadInAndCheck forwards to the full one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Torvoza.Central;
using Torvoza.Common.Dal;
using Torvoza.Kingshop.NewDal;

namespace Torvoza.Kingshop.NewDal
{
    public partial class KS2_RetailOrderDelivery
    {

        /// <summary>
        /// 计算并保存这张单子的分摊金额
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="trans"></param>
        /// <param name="TbDeliveryTable">出库单附表</param>
        public void CalcAndSaveSharing(string Operator, Database db, DbConnection conn, DbTransaction trans, List<int> SuccTaskID, string TbDeliveryTable)
        {
            // sb is shared with the rest of the class, so clearing it first keeps text from an
            // earlier query out of this one.
            sb.Length = 0;
            // DISTINCT leaves one row per delivery and order pair, so a delivery table with
            // several lines for the same order is processed once per order.
            sb.AppendLine("SELECT DISTINCT A.DeliveryID, A.RetailOrderID, B.[EOrderID]");
            sb.AppendLine(string.Format("FROM [{0}] A", TbDeliveryTable));
            sb.AppendLine("INNER JOIN KS2_RetailOrder B ON A.RetailOrderID = B.RetailOrderID");
            DbCommand cmd = db.GetSqlStringCommand(sb.ToString());
            cmd.Connection = conn;
            DataSet ds = db.ExecuteDataSet(cmd, trans);
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                // A fresh temp table name per order keeps sharing rows from different orders
                // apart.
                string tableName = DatabaseService.NewTempTableName();
                string RetailOrderID = ConvertService.ConvertToString(dr["RetailOrderID"]);
                #region 计算零售单每行的带入分摊和品牌方分摊金额
                sb.Length = 0;
                sb.AppendLine("SELECT TOP 1 B.[Data]");
                sb.AppendLine("FROM KS2_RetailOrder A INNER JOIN KS2_Options B ON A.KSCustomer_ID=B.KSCustomer_ID AND B.[Key]='KS2_IsNoCustomerSharPolicy'");
                sb.AppendLine("WHERE A.RetailOrderID=@RetailOrderID");
                cmd = db.GetSqlStringCommand(sb.ToString());
                db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, RetailOrderID);
                cmd.Connection = conn;
                cmd.Transaction = trans;
                // A true option value skips all sharing for this order.
                bool IsNoCustomerSharPolicy = ConvertService.ConvertToBool(cmd.ExecuteScalar());
                #region 发卡系统，不计算品牌方分摊
                if (!IsNoCustomerSharPolicy)
                {
                    //新建临时分摊表
                    cmd = db.GetStoredProcCommand("p_GetCustomerSharPolicyByPlatform");
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, RetailOrderID);
                    db.AddInParameter(cmd, "ItemType", DbType.Int16, 1);
                    db.AddInParameter(cmd, "DataTable", DbType.AnsiString, tableName);
                    // The procedure gets only the table name; the SELECT below reads that table,
                    // so the procedure must have created and filled it.
                    cmd.ExecuteNonQuery();
                    sb.Length = 0;
                    sb.AppendLine("SELECT a.Customer_id, a.VipCustomer_id, a.Goods_No, a.ColorID, a.Long, Size, a.Quantity, a.DpPrice");
                    sb.AppendLine(", a.DiscountPrice, A.ShipperSharAmount, A.VIPAttributorSharAmount");
                    sb.AppendLine(string.Format("FROM [{0}] a", tableName));
                    cmd = db.GetSqlStringCommand(sb.ToString());
                    cmd.Connection = conn;
                    DataSet dssf = db.ExecuteDataSet(cmd, trans);
                    //有分摊数据时，生成结算任务
                    if (dssf != null && dssf.Tables[0].Rows.Count > 0)
                    {
                        // The first row's customer is used as the payer for the whole order's
                        // shipper charge.
                        string fromCustomerID = ConvertService.ConvertToString(dssf.Tables[0].Rows[0]["Customer_ID"]);
                        // The sum is negated, so positive sharing gives a negative amount: a total
                        // of 30 becomes -30 and passes the check below, while a total of 0 or less
                        // is skipped.
                        decimal fromMoney = -ConvertService.ConvertToDecimal(dssf.Tables[0].Compute("SUM(ShipperSharAmount)", ""));
                        if (fromMoney < 0)
                        {
                            // BuildCharges is told which amount column to use and returns the
                            // charge number, which becomes the task key.
                            string chargeNo = BuildCharges(db, conn, trans, sb, tableName, fromCustomerID,
                                RetailOrderID, ConvertService.ConvertToString(dr["DeliveryID"]), ConvertService.ConvertToString(dr["EOrderID"]), "ShipperSharAmount", fromMoney, Operator);
                            // Only a positive task id is collected into the caller's SuccTaskID,
                            // so that list grows across all orders in this call.
                            int taskId = Task.AddTask(db, conn, trans, "charge", chargeNo, Task.TaskType.Normal);
                            if (taskId > 0)
                            {
                                SuccTaskID.Add(taskId);
                            }
                        }
                        // The VIP customer from the first row is the party for the second charge.
                        // It is handled separately from the shipper charge, so one, both or
                        // neither may be created.
                        string toCustomerID = ConvertService.ConvertToString(dssf.Tables[0].Rows[0]["VipCustomer_id"]);
                        fromMoney = -ConvertService.ConvertToDecimal(dssf.Tables[0].Compute("SUM(VIPAttributorSharAmount)", ""));
                        if (fromMoney < 0)
                        {
                            string chargeNo = BuildCharges(db, conn, trans, sb, tableName, toCustomerID,
                                RetailOrderID, ConvertService.ConvertToString(dr["DeliveryID"]), ConvertService.ConvertToString(dr["EOrderID"]), "VIPAttributorSharAmount", fromMoney, Operator);
                            int taskId = Task.AddTask(db, conn, trans, "charge", chargeNo, Task.TaskType.Normal);
                            if (taskId > 0)
                            {
                                SuccTaskID.Add(taskId);
                            }
                        }
                    }
                }
                #endregion
                #endregion
            }
        }

        /// <summary>
        /// 商场装载单据验收
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="tbSortingID"></param>
        /// <param name="Zone"></param>
        /// <param name="MAXID"></param>
        public void AddShopLoadInAndCheck(string Operator, DbCommand cmd, Database db, DbConnection conn, DbTransaction trans, string tbSortingID, string Zone, string MAXID)
        {
            // This overload is for callers that need no step message; the message the full
            // overload writes back through ref is discarded.
            string returnMessage = string.Empty;
            // Arguments are passed through unchanged, so this overload behaves exactly like the
            // full one apart from the message.
            AddShopLoadInAndCheck(Operator, cmd, db, conn, trans, tbSortingID, Zone, MAXID, ref returnMessage);
        }
    }
}
