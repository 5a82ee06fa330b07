/*
 * Reads and checks the order, logistics and sorting data needed to ship retail orders, on SQL
 * Server through the Enterprise Library Database object. Several methods follow one pattern: open
 * a connection, copy the caller's ID table into a temporary table with
 * DatabaseService.DataTableToSqlTmpTable, index it, then run set-based queries on that same
 * connection that filter against it with EXISTS or joins. The two
 * CheckIsSortingWithRetailOrderMatch overloads combine GetSortingRetailOrderInfo,
 * GetUnequalGoodsQuantity and IsCustomerDelivery into one verdict and message.
 * GetVipRetailOrderID, CallAPI and UpdateOrderStatus build SQL in the class-level sb builder,
 * while the other methods use a local one. Every catch logs the SQL text built so far and
 * rethrows.
 */
using System;
using System.Linq;
using System.Text;
using System.Data.Common;
using Torvoza.Core;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data;
using Torvoza.Kingshop.Dal.Interface;
using PluginManager;
using Torvoza.Kingshop.NewDal;
using Torvoza.Common.Dal;
using Torvoza.Fgs.DAL;

/// <summary>
/// 订单发货数据层
/// </summary>
namespace Torvoza.Kingshop.NewDal
{
    public partial class KS2_RetailOrderDelivery
    {

        #region 调用API获取对应发货的数据
        /// <summary>
        /// 获取对应调用的发货物流单号
        /// </summary>
        /// <param name="dsSortingID">配货单的数据集</param>
        /// <returns>获取的物流单号</returns>
        public DataTable GetVipRetailOrderID(DataSet dsSortingID)
        {
            // Maps sorting IDs to retail orders on platform 17 and returns RetailOrderID and
            // KSCustomer_ID. There is one row per matching order and sorting pair, so an order
            // reached by two listed sorting IDs appears twice.
            DbCommand objSqlCommand;
            Database database = DatabaseService.NewDatabase();
            try
            {
                using (DbConnection conn = database.CreateConnection())
                {
                    conn.Open();
                    // The sorting IDs are copied into a temporary table so the query can join
                    // against any number of them without building an IN list.
                    string tTableName = DatabaseService.DataTableToSqlTmpTable(database, conn, dsSortingID.Tables[0]);
                    // The builder is shared, so its length is reset before each statement.
                    // Whatever it holds when a call fails is what the catch logs.
                    sb.Length = 0;
                    // The index is on SortingID because that is the join column below. The first
                    // table of dsSortingID must therefore have a SortingID column, or this
                    // statement fails.
                    sb.AppendLine("CREATE CLUSTERED INDEX IX_" + tTableName + " ON [" + tTableName + "](SortingID)");
                    using (objSqlCommand = database.GetSqlStringCommand(sb.ToString()))
                    {
                        objSqlCommand.Connection = conn;
                        Tool.ExecuteNonQueryForLog(objSqlCommand);
                    }
                    sb.Length = 0;
                    sb.AppendLine("SELECT A.RetailOrderID, A.KSCustomer_ID");
                    sb.AppendLine(" FROM KS2_RetailOrder A");
                    sb.AppendLine(" INNER JOIN Sorting B ON A.RetailOrderID = B.RetailOrderID");
                    sb.AppendLine(" INNER JOIN " + tTableName + " C ON B.SortingID = C.SortingID");
                    // Only platform 17 orders qualify, and a NULL IsJitx is treated as 0, so
                    // orders with no flag are kept.
                    sb.AppendLine(" WHERE A.PlatformID = 17 AND ISNULL(A.IsJitx,0)=0");
                    using (objSqlCommand = database.GetSqlStringCommand(sb.ToString()))
                    {
                        objSqlCommand.Connection = conn;
                        DataSet ds = database.ExecuteDataSet(objSqlCommand);
                        return ds.Tables[0];
                    }
                }
            }
            catch (Exception err)
            {
                Log.Instance.SaveLog("KS2_RetailOrderDelivery(GetVipRetailOrderID(DataSet dsSortingID))", err, sb.ToString());
                throw err;
            }
        }
        /// <summary>
        /// 查询相关数据
        /// </summary>
        /// <param name="dsRetailOrderID">订单的数据集</param>
        /// <returns>电商的数据</returns>
        public DataSet CallAPI(DataSet dsRetailOrderID)
        {
            // Runs three SELECTs in one batch and returns them as three tables of one DataSet, in
            // statement order: header rows for orders not on platform 8, goods-line rows for
            // platform 8 orders, and rows whose MergeRetailOrderID is a listed ID. The first table
            // of dsRetailOrderID must have a RetailOrderID column.
            DbCommand objSqlCommand;
            Database database = DatabaseService.NewDatabase();
            try
            {
                using (DbConnection conn = database.CreateConnection())
                {
                    conn.Open();
                    string tTableName = DatabaseService.DataTableToSqlTmpTable(database, conn, dsRetailOrderID.Tables[0]);
                    sb.Length = 0;
                    // Table 0 has one row per order. Package defaults to 1 when NULL, and
                    // LogisticsID is the per-platform PlatformCode from KS2_LogisticsAdd, not the
                    // internal ID. Every join is INNER, so an order that lacks a customer, a
                    // logistics row or a mapping for its platform is left out.
                    sb.AppendLine("SELECT a.RetailOrderID,a.KSCustomer_ID,a.EOrderID,C.PlatformCode AS LogisticsID,a.ExpressNo,ISNULL(a.Package,1) Package");
                    sb.AppendLine("      ,kc.SendPerson,kc.SendPhone,kc.SendMobile,kc.SendAddress");
                    sb.AppendLine("      ,a.ReceiverName,a.ReceiverAddress,a.ReceiverMobile,a.ReceiverPhone");
                    sb.AppendLine("      ,a.Heavy,B.LogisticsName,B.Phone ");
                    sb.AppendLine("FROM KS2_RetailOrder a");
                    sb.AppendLine("INNER JOIN KS2_Customer kc ON a.KSCustomer_ID=kc.KSCustomer_ID");
                    sb.AppendLine("INNER JOIN KS2_Logistics B ON A.LogisticsID=B.LogisticsID");
                    sb.AppendLine("INNER JOIN KS2_LogisticsAdd C ON C.LogisticsID=B.LogisticsID AND C.PlatformID=a.PlatformID");
                    sb.AppendLine(" WHERE EXISTS (SELECT 1 FROM [" + tTableName + "] WHERE RetailOrderID = A.RetailOrderID) ");
                    // Only orders with OrderStatusID up to 3 are returned, and the two later
                    // statements apply the same limit.
                    sb.AppendLine(" AND a.OrderStatusID <= 3");
                    sb.AppendLine(" AND a.PlatformID<>8 ");
                    // Table 1 holds platform 8 orders only, repeated for each KS2_RetailOrderGoods
                    // row with EOrderGoodsID and Quantity. An order with three goods lines gives
                    // three rows.
                    sb.AppendLine("SELECT a.RetailOrderID,a.KSCustomer_ID,a.EOrderID,C.PlatformCode AS LogisticsID,a.ExpressNo,ISNULL(a.Package,1) Package");
                    sb.AppendLine("      ,kc.SendPerson,kc.SendPhone,kc.SendMobile,kc.SendAddress");
                    sb.AppendLine("      ,a.ReceiverName,a.ReceiverAddress,a.ReceiverMobile,a.ReceiverPhone");
                    sb.AppendLine("      ,a.Heavy,kl.LogisticsName ");
                    sb.AppendLine("      ,b.EOrderGoodsID,b.Quantity,kl.Phone");
                    sb.AppendLine("FROM KS2_RetailOrder a");
                    sb.AppendLine("INNER JOIN KS2_RetailOrderGoods b ON a.RetailOrderID=b.RetailOrderID");
                    sb.AppendLine("INNER JOIN KS2_Logistics kl ON a.LogisticsID=kl.LogisticsID");
                    sb.AppendLine("INNER JOIN KS2_LogisticsAdd C ON C.LogisticsID=kl.LogisticsID AND  C.PlatformID=a.PlatformID");
                    sb.AppendLine("INNER JOIN KS2_Customer kc ON a.KSCustomer_ID=kc.KSCustomer_ID");
                    sb.AppendLine(" WHERE EXISTS (SELECT 1 FROM [" + tTableName + "] WHERE RetailOrderID = A.RetailOrderID) ");
                    sb.AppendLine(" AND a.OrderStatusID <= 3");
                    sb.AppendLine(" AND a.PlatformID=8 ");
                    // Table 2 lists orders whose MergeRetailOrderID equals a listed ID. For
                    // example, passing R1 returns the EOrderIDs of R2 and R3 if both carry
                    // MergeRetailOrderID R1.
                    sb.AppendLine("SELECT A.EOrderID,A.MergeRetailOrderID  FROM KS2_RetailOrder A");
                    sb.AppendLine(" WHERE EXISTS (SELECT RetailOrderID FROM [" + tTableName + "] WHERE RetailOrderID = A.MergeRetailOrderID) ");
                    sb.AppendLine(" AND A.OrderStatusID <= 3");
                    DataSet ds;
                    using (objSqlCommand = database.GetSqlStringCommand(sb.ToString()))
                    {
                        objSqlCommand.Connection = conn;
                        ds = database.ExecuteDataSet(objSqlCommand);
                    }
                    // The temporary table is dropped only after ExecuteDataSet has read every
                    // result set that refers to it.
                    DatabaseService.DropTable(conn, tTableName);
                    return ds;
                }
            }
            catch (Exception err)
            {
                Log.Instance.SaveLog("KS2_RetailOrderDelivery(CallAPI)", err, sb.ToString());
                throw err;
            }
        }
        #endregion

        /// <summary>
        /// 获取发货需要的数据
        /// </summary>
        /// <param name="dtRetailOrderID">订单ID</param>
        /// <returns>发货需要的数据</returns>
        public DataSet GetDeliveryData(DataTable dtRetailOrderID)
        {
            // Builds a DataSet with two named tables, both limited to the IDs in the RetailOrderID
            // column of dtRetailOrderID. KS2_RetailOrder holds orders not on platform 8, and
            // KS2_RetailOrder_Amazon holds goods lines of platform 8 orders. Unlike CallAPI, no
            // order status filter is applied.
            Database database = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            DataSet ds = new DataSet();
            try
            {
                using (DbConnection conn = database.CreateConnection())
                {
                    conn.Open();
                    string tTableName = DatabaseService.DataTableToSqlTmpTable(database, conn, dtRetailOrderID);
                    // A clustered index on RetailOrderID serves the EXISTS lookups in both
                    // queries. The helper is handed sb, which is cleared right after.
                    Tool.CreateClusteredIndex(database, conn, sb, tTableName, "RetailOrderID");
                    sb.Length = 0;
                    sb.AppendLine("SELECT A.RetailOrderID,A.KSCustomer_ID, A.PlatformID");
                    // EOrderID comes from the database function dbo.GetEOrderIDByRetailOrderID,
                    // not from the order's own EOrderID column.
                    sb.AppendLine("     , dbo.GetEOrderIDByRetailOrderID(A.RetailOrderID) AS EOrderID");
                    sb.AppendLine("     , C.PlatformCode AS LogisticsID,A.ExpressNo,ISNULL(A.Package,1) Package");
                    sb.AppendLine("     , kc.SendPerson,kc.SendPhone,kc.SendMobile,kc.SendAddress");
                    sb.AppendLine("     , A.ReceiverName,A.ReceiverAddress,A.ReceiverMobile,A.ReceiverPhone");
                    sb.AppendLine("     , A.Heavy,B.LogisticsName,B.Phone,A.VIP,D.KdnCode,A.PackAge_No,A.IsJitx");
                    // AccessThridPartType is the customer's KS2_Options value for that key, or an
                    // empty string when there is none. TOP 1 keeps the subquery to a single value
                    // if several rows share the key.
                    sb.AppendLine(" ,ISNULL((SELECT TOP 1 CA.[Data] FROM KS2_Options CA WHERE CA.KSCustomer_ID=A.KSCustomer_ID AND CA.[Key]='KS2_AccessThridPartType'),'') AccessThridPartType");
                    sb.AppendLine(" ,A.OrderType, A.DeliveryMode");
                    sb.AppendLine("     ,A.MergedSn, A.oaid, ISNULL(A.IsManual, 0) IsManual, ISNULL(a.OnlineArea_ID, '') OnlineArea_ID");
                    sb.AppendLine("  FROM KS2_RetailOrder A");
                    // LEFT JOINs keep every listed order even when its logistics row, platform
                    // code, customer or KDN code is missing; those columns then come back NULL.
                    sb.AppendLine(" LEFT JOIN KS2_Logistics B ON A.LogisticsID = B.LogisticsID");
                    sb.AppendLine(" LEFT JOIN KS2_LogisticsAdd C ON C.LogisticsID = B.LogisticsID AND C.PlatformID = A.PlatformID");
                    sb.AppendLine(" LEFT JOIN KS2_Customer kc ON A.KSCustomer_ID = kc.KSCustomer_ID");
                    sb.AppendLine(" LEFT JOIN KS2_LogisticsKdnCode D ON B.CpCode = D.CpCode");
                    sb.AppendLine(" WHERE EXISTS (SELECT 1 FROM [" + tTableName + "] CA WHERE CA.RetailOrderID = A.RetailOrderID)");
                    sb.AppendLine("   AND A.PlatformID <> 8 ");
                    using (DbCommand objDbCmd = database.GetSqlStringCommand(sb.ToString()))
                    {
                        objDbCmd.Connection = conn;
                        // Copy() detaches the result from the DataSet that ExecuteDataSet
                        // returned. A DataTable can belong to only one DataSet, so adding the
                        // original table to ds would throw.
                        DataTable dtRetailOrder = database.ExecuteDataSet(objDbCmd).Tables[0].Copy();
                        // The name replaces the default table name, so the two tables in ds can be
                        // told apart by name.
                        dtRetailOrder.TableName = "KS2_RetailOrder";
                        ds.Tables.Add(dtRetailOrder);
                    }
                    sb.Length = 0;
                    sb.AppendLine("SELECT A.RetailOrderID,A.KSCustomer_ID, A.PlatformID");
                    sb.AppendLine("     , dbo.GetEOrderIDByRetailOrderID(A.RetailOrderID) AS EOrderID");
                    sb.AppendLine("     , C.PlatformCode AS LogisticsID,A.ExpressNo,ISNULL(A.Package,1) Package");
                    sb.AppendLine("     , kc.SendPerson,kc.SendPhone,kc.SendMobile,kc.SendAddress");
                    sb.AppendLine("     , A.ReceiverName,A.ReceiverAddress,A.ReceiverMobile,A.ReceiverPhone");
                    sb.AppendLine("     , A.Heavy,kl.LogisticsName ");
                    // EOrderGoodsID and Quantity come from KS2_RetailOrderGoods, so each order
                    // appears once for each of its goods rows.
                    sb.AppendLine("     , b.EOrderGoodsID,b.Quantity,kl.Phone,A.VIP, A.oaid, ISNULL(A.IsManual, 0) IsManual");
                    sb.AppendLine("  FROM KS2_RetailOrder A");
                    sb.AppendLine(" INNER JOIN KS2_RetailOrderGoods b ON A.RetailOrderID = b.RetailOrderID");
                    sb.AppendLine(" INNER JOIN KS2_Logistics kl ON A.LogisticsID = kl.LogisticsID");
                    // Only KS2_LogisticsAdd is a LEFT JOIN here. An order without goods, logistics
                    // or a customer drops out, while one without a platform code stays, with
                    // LogisticsID NULL.
                    sb.AppendLine(" LEFT JOIN KS2_LogisticsAdd C ON C.LogisticsID = kl.LogisticsID AND C.PlatformID = A.PlatformID");
                    sb.AppendLine(" INNER JOIN KS2_Customer kc ON A.KSCustomer_ID = kc.KSCustomer_ID");
                    sb.AppendLine(" WHERE EXISTS (SELECT 1 FROM [" + tTableName + "] WHERE RetailOrderID = A.RetailOrderID) ");
                    sb.AppendLine("   AND A.PlatformID = 8");
                    using (DbCommand objDbCmd = database.GetSqlStringCommand(sb.ToString()))
                    {
                        objDbCmd.Connection = conn;
                        DataTable dtRetailOrder_Amazon = database.ExecuteDataSet(objDbCmd).Tables[0].Copy();
                        dtRetailOrder_Amazon.TableName = "KS2_RetailOrder_Amazon";
                        ds.Tables.Add(dtRetailOrder_Amazon);
                    }
                    return ds;
                }
            }
            catch (Exception err)
            {
                Log.Instance.SaveLog("KS2_RetailOrderDelivery(GetDeliveryData)", err, sb.ToString());
                throw err;
            }
        }

        /// <summary>
        /// 检查EOrderID对应的订单是否可以发货
        /// </summary>
        public bool CheckEorderIDCanDelivery(string EOrderID,string RetailOrderID)
        {
            // Returns true when order RetailOrderID shares at least one EOrderGoodsID with the
            // unsplit orders of EOrderID. For that line, either KS2_SortingTemp must have a row
            // for the order and the goods AutoID, or the order must have a non-empty Customer_id.
            // Example: E1's unsplit order R1 holds goods G1 and G2; asking about R5, which has a
            // G2 line with a matching KS2_SortingTemp row, gives true.
            StringBuilder sb = new StringBuilder();
            Database database = DatabaseService.NewDatabase();
            try
            {
                using (DbConnection conn = database.CreateConnection())
                {
                    conn.Open();
                    // Only a name is generated here; the SELECT INTO below creates the table
                    // itself.
                    string tTableName = DatabaseService.NewTempTableName();
                    sb.Clear();
                    sb.AppendLine("Select B.EOrderGoodsID");
                    sb.AppendLine(" into "+ tTableName);
                    sb.AppendLine(" From KS2_RetailOrder A");
                    sb.AppendLine(" INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID=B.RetailOrderID");
                    // Orders with a non-empty SplitRetailOrderID are excluded, and ISNULL makes a
                    // NULL count as empty. If no order matches, the temporary table is created
                    // empty and the check below returns false.
                    sb.AppendLine(" Where A.EOrderID=@EOrderID and ISNULL(a.SplitRetailOrderID,'')=''");
                    using (DbCommand cmd = database.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        database.AddInParameter(cmd, "EOrderID", DbType.AnsiString, EOrderID);
                        Tool.ExecuteNonQueryForLog(cmd);
                    }
                    // The index is on EOrderGoodsID, the column the EXISTS below probes.
                    Tool.CreateClusteredIndex(database, conn, sb, tTableName, "EOrderGoodsID");
                    sb.Clear();
                    sb.AppendLine(" Select 1");
                    sb.AppendLine(" From KS2_RetailOrder A");
                    sb.AppendLine(" INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID=B.RetailOrderID");
                    sb.AppendLine(" Where A.RetailOrderID=@RetailOrderID");
                    sb.AppendLine("   And exists(select 1 From ["+ tTableName +"] CA where CA.EOrderGoodsID=B.EOrderGoodsID)");
                    // The parentheses keep the OR between the KS2_SortingTemp test and the
                    // Customer_id test. Both sit on top of the shared-goods condition.
                    sb.AppendLine("   AND (EXISTS(SELECT 1 FROM KS2_SortingTemp CA WHERE CA.RetailOrderID=A.RetailOrderID AND CA.KBAutoID=B.AutoID)");
                    sb.AppendLine("          OR isnull(A.Customer_id,'')<>'')");

                    using (DbCommand cmd = database.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        database.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, RetailOrderID);
                        DataTable dtMatch = database.ExecuteDataSet(cmd).Tables[0];
                        // One matching row is enough; the row's contents are never read.
                        if (dtMatch.Rows.Count > 0)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
            catch (Exception err)
            {
                Log.Instance.SaveLog("KS2_RetailOrderDelivery(CheckEorderIDCanDelivery)", err, sb.ToString());
                throw err;
            }
        }

        /// <summary>
        /// 检查配货单与订单是否匹配
        /// </summary>
        /// <param name="dtRetailOrderID">订单</param>
        /// <param name="msg">消息</param>
        /// <returns>true:匹配 false:不匹配</returns>
        public bool CheckIsSortingWithRetailOrderMatch(DataTable dtRetailOrderID, out string msg)
        {
            #region 订单数量与配货数量是否一致
            // Gathers three kinds of problem into one message and returns false if any was found.
            // They are listed orders with no sorting that are not customer-marked, orders with
            // more than one sorting, and goods lines whose ordered and sorted quantities differ.
            // dtRetailOrderID must have a RetailOrderID column; it feeds both the sorting lookup
            // and the loop below.
            StringBuilder sb = new StringBuilder();
            DataTable dtSorting = GetSortingRetailOrderInfo(dtRetailOrderID);
            // The sorting rows found for these orders are passed on, so quantities are compared
            // per order and per sorting.
            DataTable dtUnequalGoodsQuantity = GetUnequalGoodsQuantity(dtSorting);

            foreach (DataRow dr in dtRetailOrderID.Rows)
            {
                // The ID is placed inside quotes in a DataTable.Select filter, so it is matched as
                // a string literal.
                DataRow[] drFind = dtSorting.Select(string.Format("RetailOrderID='{0}'", dr["RetailOrderID"]));
                //该订单是否存在客户标记发货
                if (drFind.Length == 0)
                {
                    // An order without sorting is not reported when IsCustomerDelivery finds no
                    // warehouse number for it. This costs one database call for each such order.
                    if (IsCustomerDelivery(ConvertService.ConvertToString(dr["RetailOrderID"])))
                    {
                        continue;
                    }
                    sb.AppendLine(string.Format("订单“{0}”无配货单", dr["RetailOrderID"]));
                }
            }
            // Row numbers restart at 1 for each order, so any row above 1 means that order has
            // several sortings.
            DataRow[] drPartitionRowNum = dtSorting.Select("PartitionRowNum>1");
            if (drPartitionRowNum.Length > 0)
            {
                foreach (DataRow dr in drPartitionRowNum)
                {
                    // Only the row numbered 2 is reported, so each order is named once. For
                    // example, sortings S1, S2 and S3 get numbers 1, 2 and 3, and only row 2 adds
                    // a message.
                    if (Convert.ToInt32(dr["PartitionRowNum"]) > 2)
                    {
                        continue;
                    }
                    // A newline is added only when text already exists, so the message never
                    // starts with a blank line.
                    if (sb.Length > 0)
                    {
                        sb.AppendLine();
                    }
                    sb.AppendFormat("订单“{0}”包含多张配货单", dr["RetailOrderID"]);
                }
            }
            if (dtUnequalGoodsQuantity.Rows.Count > 0)
            {
                if (sb.Length > 0)
                {
                    sb.AppendLine();
                }
                // The heading is written once, before the first mismatch line.
                sb.Append("购买数量和配货数量不一致:");
            }
            foreach (DataRow dr in dtUnequalGoodsQuantity.Rows)
            {
                if (sb.Length > 0)
                {
                    sb.AppendLine();
                }
                // Goods_No, ColorID, Long and Size are trimmed before formatting, while the
                // quantities are printed as returned.
                sb.AppendFormat("订单[{0}] 配货单[{1}] 货号[{2}] 颜色[{3}] 内长[{4}] 尺码[{5}] 购买数量{6} 配货数量{7}", new object[] 
                { 
                    dr["RetailOrderID"], dr["SortingID"] 
                    , dr["Goods_No"].ToString().Trim(), dr["ColorID"].ToString().Trim(), dr["Long"].ToString().Trim(), dr["Size"].ToString().Trim()
                    , dr["OrderQuantity"].ToString(), dr["SortingQuantity"].ToString() 
                });
            }
            #endregion

            // Any text at all means at least one problem, so the result is false with msg set;
            // otherwise msg is empty and the result is true.
            if (sb.Length > 0)
            {
                msg = sb.ToString();
                return false;
            }
            msg = string.Empty;
            return true;
        }

        /// <summary>
        /// Runs the same checks as the overload above and also fills dtNoMatchRetailOrderID with
        /// one row per reported problem. Each row holds RetailOrderID and a short reason, or the
        /// full line text for a quantity mismatch. An order can appear several times, once per
        /// problem or mismatched goods line, and the mismatch heading goes into msg only.
        /// </summary>
        public bool CheckIsSortingWithRetailOrderMatch(DataTable dtRetailOrderID, out DataTable dtNoMatchRetailOrderID, out string msg)
        {
            #region 检查无匹配项
            // The table is created even when every order matches, so the out table is never null.
            // Both columns are strings, because Columns.Add(name) defaults to that type.
            dtNoMatchRetailOrderID = new DataTable("NoMatchRetailOrderID");
            dtNoMatchRetailOrderID.Columns.Add("RetailOrderID");
            dtNoMatchRetailOrderID.Columns.Add("MSG");
            #endregion

            #region 订单数量与配货数量是否一致
            StringBuilder sb = new StringBuilder();
            DataTable dtSorting = GetSortingRetailOrderInfo(dtRetailOrderID);
            DataTable dtUnequalGoodsQuantity = GetUnequalGoodsQuantity(dtSorting);

            foreach (DataRow dr in dtRetailOrderID.Rows)
            {
                DataRow[] drFind = dtSorting.Select(string.Format("RetailOrderID='{0}'", dr["RetailOrderID"]));
                if (drFind.Length == 0)
                {
                    //该订单是否存在客户标记发货
                    if (IsCustomerDelivery(ConvertService.ConvertToString(dr["RetailOrderID"])))
                    {
                        continue;
                    }
                    sb.AppendLine(string.Format("订单“{0}”无配货单", dr["RetailOrderID"]));
                    // The short reason matches the message line just written, so callers can react
                    // per order without parsing msg.
                    dtNoMatchRetailOrderID.Rows.Add(new object[] { dr["RetailOrderID"], "无配货单" });
                }
            }
            DataRow[] drPartitionRowNum = dtSorting.Select("PartitionRowNum>1");
            if (drPartitionRowNum.Length > 0)
            {
                foreach (DataRow dr in drPartitionRowNum)
                {
                    if (Convert.ToInt32(dr["PartitionRowNum"]) > 2)
                    {
                        continue;
                    }
                    if (sb.Length > 0)
                    {
                        sb.AppendLine();
                    }
                    sb.AppendFormat("订单“{0}”包含多张配货单", dr["RetailOrderID"]);
                    // A row is added only for row number 2, as with the message, so each
                    // multi-sorting order gets exactly one table row.
                    dtNoMatchRetailOrderID.Rows.Add(new object[] { dr["RetailOrderID"], "包含多张配货单" });
                }
            }
            if (dtUnequalGoodsQuantity.Rows.Count > 0)
            {
                if (sb.Length > 0)
                {
                    sb.AppendLine();
                }
                sb.Append("购买数量和配货数量不一致:");
            }
            foreach (DataRow dr in dtUnequalGoodsQuantity.Rows)
            {
                if (sb.Length > 0)
                {
                    sb.AppendLine();
                }
                string strMsg = string.Format("订单[{0}] 配货单[{1}] 货号[{2}] 颜色[{3}] 内长[{4}] 尺码[{5}] 购买数量{6} 配货数量{7}", new object[] 
                { 
                    dr["RetailOrderID"], dr["SortingID"] 
                    , dr["Goods_No"].ToString().Trim(), dr["ColorID"].ToString().Trim(), dr["Long"].ToString().Trim(), dr["Size"].ToString().Trim()
                    , dr["OrderQuantity"].ToString(), dr["SortingQuantity"].ToString() 
                });
                sb.Append(strMsg);
                // The table row carries the same text as the message line, without the shared
                // heading.
                dtNoMatchRetailOrderID.Rows.Add(new object[] { dr["RetailOrderID"], strMsg });
            }
            #endregion
            
            if (sb.Length > 0)
            {
                msg = sb.ToString();
                return false;
            }
            msg = string.Empty;
            return true;
        }

        /// <summary>
        /// 获取配货单状态
        /// </summary>
        /// <param name="dtRetailOrderID">订单</param>
        private DataTable GetSortingRetailOrderInfo(DataTable dtRetailOrderID)
        {
            // Returns one row per sorting of the listed orders, with RetailOrderID, SortingID and
            // PartitionRowNum. Orders with no sorting produce no rows, and that absence is how the
            // match checks detect them.
            Database database = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = database.CreateConnection())
                {
                    conn.Open();
                    string tTableName = DatabaseService.DataTableToSqlTmpTable(database, conn, dtRetailOrderID);
                    Tool.CreateClusteredIndex(database, conn, sb, tTableName, "RetailOrderID");
                    sb.Length = 0;
                    // PartitionRowNum counts sortings within each order, ascending by SortingID.
                    // For example, order R1 with S7 and S3 gets 1 for S3 and 2 for S7.
                    sb.AppendLine("SELECT ROW_NUMBER() OVER(PARTITION BY A.RetailOrderID ORDER BY A.SortingID ASC) PartitionRowNum");
                    sb.AppendLine("    , A.RetailOrderID");
                    sb.AppendLine("    , A.SortingID");
                    // NOLOCK reads without taking shared locks, so rows not yet committed can be
                    // seen.
                    sb.AppendLine(" FROM Sorting A WITH(NOLOCK)");
                    sb.AppendLine(" WHERE EXISTS(SELECT 1 FROM " + tTableName + " CA WHERE CA.RetailOrderID = A.RetailOrderID)");
                    using (DbCommand objDbCmd = database.GetSqlStringCommand(sb.ToString()))
                    {
                        objDbCmd.Connection = conn;
                        DataSet ds = database.ExecuteDataSet(objDbCmd);
                        return ds.Tables[0];
                    }
                }
            }
            catch (Exception err)
            {
                Log.Instance.SaveLog("KS2_RetailOrderDelivery.GetSortingRetailOrderInfo(DataTable dtRetailOrderID)", err, sb.ToString());
                throw err;
            }
        }

        /// <summary>
        /// 订单购买数量和配货的数量不一样的数据
        /// </summary>
        private DataTable GetUnequalGoodsQuantity(DataTable dtSorting)
        {
            // Compares ordered and sorted quantities per order, sorting, Goods_No, ColorID, Long
            // and Size, and returns only the combinations that differ. It runs four steps: order
            // quantities go into #TA, sorted quantities per size column go into a temporary table,
            // p_GetColDataFromSize yields #TB, and a full join of #TA and #TB follows. Local #
            // tables live only in this session, so every step must share conn.
            Database database = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = database.CreateConnection())
                {
                    conn.Open();
                    // dtSorting must have RetailOrderID and SortingID columns; each gets an index
                    // because a different join below uses each.
                    string tTableName = DatabaseService.DataTableToSqlTmpTable(database, conn, dtSorting);
                    // The name is taken now, and the SELECT INTO of the sorted-quantity query
                    // creates the table.
                    string tTableNameTemp = DatabaseService.NewTempTableName();
                    Tool.CreateClusteredIndex(database, conn, sb, tTableName, "RetailOrderID");
                    Tool.CreateIndex(database, conn, sb, tTableName, "SortingID");
                    sb.Length = 0;
                    sb.AppendLine("SELECT A.Goods_No");
                    sb.AppendLine("    , A.ColorID");
                    sb.AppendLine("    , A.Long");
                    sb.AppendLine("    , A.Size");
                    // Goods lines with the same key are summed. Because the join goes through
                    // RetailOrderID, an order with two sortings has its goods counted under each
                    // SortingID: 2 pairs ordered with sortings S1 and S2 give a row of 2 for S1
                    // and another for S2.
                    sb.AppendLine("    , SUM(A.Quantity) AS Quantity");
                    sb.AppendLine("    , B.RetailOrderID");
                    sb.AppendLine("    , B.SortingID");
                    sb.AppendLine(" INTO #TA");
                    sb.AppendLine(" FROM KS2_RetailOrderGoods A WITH(NOLOCK)");
                    sb.AppendLine(" INNER JOIN [" + tTableName + "] B ON B.RetailOrderID = A.RetailOrderID");
                    sb.AppendLine(" INNER JOIN KS2_RetailOrder C ON C.RetailOrderID = A.RetailOrderID");
                    // Lines with RefundStatus WAIT_SELLER_AGREE or SUCCESS are dropped unless the
                    // customer's KS2_RefundGoodsCanSorting option is '1' or 'TRUE'. A NULL status
                    // counts as empty and is kept.
                    sb.AppendLine(" WHERE (ISNULL(A.RefundStatus, '') NOT IN('WAIT_SELLER_AGREE', 'SUCCESS')");
                    sb.AppendLine("    OR EXISTS(SELECT 1 FROM KS2_Options CA ");
                    sb.AppendLine("               WHERE CA.KSCustomer_ID = C.KSCustomer_ID ");
                    sb.AppendLine("                 AND CA.[Key] = 'KS2_RefundGoodsCanSorting' ");
                    sb.AppendLine("                 AND (CA.[Data] = '1' OR CA.[Data] = 'TRUE')))");
                    sb.AppendLine(" GROUP BY B.RetailOrderID, B.SortingID, A.Goods_No, A.ColorID, A.Long, A.Size");
                    using (DbCommand objDbCmd = database.GetSqlStringCommand(sb.ToString()))
                    {
                        objDbCmd.Connection = conn;
                        Tool.ExecuteNonQueryForLog(objDbCmd);
                    }
                    sb.Length = 0;
                    sb.AppendLine("SELECT A.Goods_No");
                    sb.AppendLine("    , B.ColorID");
                    sb.AppendLine("    , B.Long");
                    // The size columns come from SizeField.GetSizeSinglSumField for intSizeCount
                    // with the B. prefix, so each size is still a separate summed column at this
                    // stage.
                    sb.AppendLine("    , " + SizeField.GetSizeSinglSumField(intSizeCount, "B.", ""));
                    sb.AppendLine("    , E.RetailOrderID");
                    sb.AppendLine("    , E.SortingID");
                    sb.AppendLine(" INTO [" + tTableNameTemp + "]");
                    sb.AppendLine(" FROM SortingGoods A WITH(NOLOCK)");
                    sb.AppendLine(" INNER JOIN SortingDetail B WITH(NOLOCK) ON A.SortingGoodsID = B.SortingGoodsID");
                    sb.AppendLine(" INNER JOIN Goods C WITH(NOLOCK) ON A.Goods_No = C.Goods_no");
                    sb.AppendLine(" INNER JOIN [" + tTableName + "] E ON E.SortingID = A.SortingID");
                    sb.AppendLine(" WHERE 1=1");
                    // Size is absent from the GROUP BY because sizes are still columns here; the
                    // procedure below turns them into rows.
                    sb.AppendLine(" GROUP BY E.RetailOrderID, E.SortingID, A.Goods_No, B.ColorID, B.Long");
                    using (DbCommand objDbCmd = database.GetSqlStringCommand(sb.ToString()))
                    {
                        objDbCmd.Connection = conn;
                        Tool.ExecuteNonQueryForLog(objDbCmd);
                    }
                    // The final query reads #TB with one Size and Quantity per row, so it relies
                    // on this procedure filling #TB from RowTable on this connection.
                    using (DbCommand objDbCmd = database.GetStoredProcCommand("p_GetColDataFromSize"))
                    {
                        objDbCmd.Connection = conn;
                        database.AddInParameter(objDbCmd, "RowTable", DbType.AnsiString, tTableNameTemp);
                        database.AddInParameter(objDbCmd, "ColTable", DbType.AnsiString, "#TB");
                        Tool.ExecuteNonQueryForLog(objDbCmd);
                    }
                    sb.Clear();
                    // COALESCE takes each key from whichever side has it, falling back to an empty
                    // string.
                    sb.AppendLine("SELECT COALESCE(A.RetailOrderID, B.RetailOrderID, '') AS RetailOrderID");
                    sb.AppendLine("    , COALESCE(A.SortingID, B.SortingID, '') AS SortingID");
                    sb.AppendLine("    , COALESCE(A.Goods_No, B.Goods_No, '') AS Goods_No");
                    sb.AppendLine("    , COALESCE(A.ColorID, B.ColorID, '') AS ColorID");
                    sb.AppendLine("    , COALESCE(A.Long, B.Long, '') AS Long");
                    sb.AppendLine("    , COALESCE(A.Size, B.Size, '') AS Size");
                    sb.AppendLine("    , ISNULL(A.Quantity, 0) AS OrderQuantity");
                    sb.AppendLine("    , ISNULL(B.Quantity, 0) AS SortingQuantity");
                    sb.AppendLine(" FROM #TA A");
                    // FULL JOIN keeps lines missing on one side: ordered but not sorted gives
                    // SortingQuantity 0, and sorted but not ordered gives OrderQuantity 0. For
                    // example, R1 and S1 with size M ordered 2 and sorted 1 return OrderQuantity 2
                    // and SortingQuantity 1; equal quantities are filtered out.
                    sb.AppendLine(" FULL JOIN #TB B ON A.RetailOrderID = B.RetailOrderID");
                    sb.AppendLine("                AND A.SortingID = B.SortingID");
                    sb.AppendLine("                AND A.Goods_No = B.Goods_No");
                    sb.AppendLine("                AND A.ColorID = B.ColorID");
                    sb.AppendLine("                AND A.Long = B.Long");
                    sb.AppendLine("                AND A.Size = B.Size");
                    sb.AppendLine(" WHERE ISNULL(A.Quantity, 0) <> ISNULL(B.Quantity, 0)");
                    // Ordering by order and then sorting keeps each order's mismatch lines
                    // together in the message built by the callers.
                    sb.AppendLine(" ORDER BY COALESCE(A.RetailOrderID, B.RetailOrderID, '') ASC, COALESCE(A.SortingID, B.SortingID, '') ASC");
                    using (DbCommand objDbCmd = database.GetSqlStringCommand(sb.ToString()))
                    {
                        objDbCmd.Connection = conn;
                        DataSet ds = database.ExecuteDataSet(objDbCmd);
                        return ds.Tables[0];
                    }
                }
            }
            catch (Exception err)
            {
                Log.Instance.SaveLog("KS2_RetailOrderDelivery.GetUnequalGoodsQuantity(DataTable dtSorting)", err, sb.ToString());
                throw err;
            }
        }

        /// <summary>
        /// 订单是否客户标记发货
        /// </summary>
        /// <param name="retailOrderID">订单ID</param>
        /// <returns>订单是否客户标记发货</returns>
        private bool IsCustomerDelivery(string retailOrderID)
        {
            // A null or empty ID is never treated as customer-marked, and the database call is
            // skipped.
            if (string.IsNullOrEmpty(retailOrderID))
            {
                return false;
            }
            Database database = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = database.CreateConnection())
                {
                    conn.Open();
                    sb.Length = 0;
                    sb.AppendLine("SELECT A.Warehouse_No");
                    sb.AppendLine(" FROM KS2_RetailOrder A WITH(NOLOCK)");
                    sb.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID");
                    using (DbCommand objDbCmd = database.GetSqlStringCommand(sb.ToString()))
                    {
                        database.AddInParameter(objDbCmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                        objDbCmd.Connection = conn;
                        object objWareHouseNo = database.ExecuteScalar(objDbCmd);
                        // Returns true when the Warehouse_No read back converts to an empty
                        // string, so an order with no warehouse number counts as customer-marked.
                        return ConvertService.ConvertToString(objWareHouseNo).Length == 0;
                    }
                }
            }
            catch (Exception err)
            {
                Log.Instance.SaveLog("KS2_RetailOrderDelivery.IsCustomerDelivery(string retailOrderID)", err, sb.ToString());
                throw err;
            }
        }
        /// <summary>
        /// 更新聚美订单的状态
        /// </summary>
        public void UpdateOrderStatus(string RetailOrderID)
        {
            // Sets OrderStatusID to 5 on the given order and its related orders, in each case only
            // when they are on platform 11. It returns nothing and ignores how many rows changed.
            DbCommand objSqlCommand;
            Database database = DatabaseService.NewDatabase();
            try
            {
                using (DbConnection conn = database.CreateConnection())
                {
                    conn.Open();
                    sb.Length = 0;
                    sb.AppendLine("UPDATE KS2_RetailOrder");
                    sb.AppendLine(" SET OrderStatusID = 5");
                    sb.AppendLine(" WHERE RetailOrderID = @RetailOrderID");
                    sb.AppendLine(" AND PlatformID = 11");
                    // The related-order update runs only for a non-empty ID, so an empty value
                    // cannot match orders whose MergeRetailOrderID is empty.
                    sb.AppendLine("IF ISNULL(@RetailOrderID, '') <> ''");
                    sb.AppendLine("BEGIN");
                    sb.AppendLine("  UPDATE KS2_RetailOrder");
                    sb.AppendLine("   SET OrderStatusID = 5");
                    // Related orders are those whose MergeRetailOrderID equals the ID, plus the
                    // order named in the given order's SplitRetailOrderID. Passing R2 with
                    // SplitRetailOrderID R1 also updates R1, while a NULL SplitRetailOrderID
                    // matches nothing.
                    sb.AppendLine("   WHERE (MergeRetailOrderID = @RetailOrderID");
                    sb.AppendLine("   OR RetailOrderID = (Select SplitRetailOrderID from KS2_RetailOrder where RetailOrderID = @RetailOrderID ))");
                    sb.AppendLine("   AND PlatformID = 11");
                    sb.AppendLine("END");
                    using (objSqlCommand = database.GetSqlStringCommand(sb.ToString()))
                    {
                        objSqlCommand.Connection = conn;
                        // This one parameter feeds every reference to @RetailOrderID in the batch.
                        database.AddInParameter(objSqlCommand, "RetailOrderID", DbType.AnsiString, RetailOrderID);
                        database.ExecuteNonQuery(objSqlCommand);
                    }
                }
            }
            catch (Exception err)
            {
                Log.Instance.SaveLog("KS2_RetailOrderDelivery(UpdateOrderStatus)", err, sb.ToString());
                throw err;
            }
        }
    }
}
