/*
 * Data access for the delivery step of retail orders: each method opens its own connection from
 * DatabaseService, builds SQL text in a StringBuilder and returns DataSets, a DataTable, a count
 * or a ResultDataSet. GetRefundOrders and CheckBeforeDelivery load the caller's DataTable into a
 * temp table and filter by it. GetRefundOrders also chains a select-into, a stored procedure and
 * index creation over temp tables before its final query, then restores and locks each order it
 * returns. UpdateOperatorStatus is the only method that wraps its writes in a transaction. On
 * failure each method either logs the last SQL in the builder and rethrows, or throws a
 * SqlMsgException that carries that SQL.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Torvoza.Core;
using Torvoza.DataTableEx;
using Torvoza.Fgs.DAL;
using Torvoza.Fgs.DAL.Common;
using Torvoza.Kingshop.Commons;
using Torvoza.Kingshop.Dal.Picking;

using Torvoza.Kingshop.Dal.RetailOrderProcess;

namespace Torvoza.Kingshop.NewDal
{
    /// <summary>
    /// 数据层：发货
    /// </summary>
    public partial class KS2_RetailOrderDelivery
    {
        #region 定义属性
        #endregion

        /// <summary>
        /// 获取退款订单
        /// </summary>
        /// <param name="dsRetailOrder"></param>
        /// <returns>退款订单</returns>
        public DataSet GetRefundOrders(DataSet dsRetailOrder)
        {
            var db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    // Two temp table names: the first receives the size-column select below, and
                    // the second is filled by the stored procedure. Both must exist under these
                    // names until the final query has run.
                    var tmpSortingSizeCols = DatabaseService.NewTempTableName();
                    var tmpSortingSizeRows = DatabaseService.NewTempTableName();
                    // The temp table is loaded from the input table, Tables[0], which must have a
                    // RetailOrderID column. It filters the sorting query below.
                    var tmpRetailOrder = DatabaseService.DataTableToSqlTmpTable(db, conn, dsRetailOrder.Tables[0]);
                    // The clustered index on RetailOrderID supports the EXISTS filter in the
                    // select-into below.
                    Tool.CreateClusteredIndex(db, conn, sb, tmpRetailOrder, "RetailOrderID");

                    // The builder is also passed to the index helper, so it is cleared here so
                    // that the select starts from empty text.
                    sb.Length = 0;
                    // HelpRemember is turned into an empty string when null, and the size fields
                    // come from SizeField.GetSizeField with the d. prefix. The SELECT ... INTO
                    // creates tmpSortingSizeCols, so the procedure that follows can read it.
                    sb.AppendLine("SELECT a.RetailOrderID,b.SortingID,b.Warehouse_No,c.Goods_No,g.Goods_Name,d.ColorID,vgc.Color,d.Long,a.OperatorStatusID,isnull(g.HelpRemember,'') HelpRemember");
                    sb.AppendLine("      ," + SizeField.GetSizeField(SizeCount, "d.", ""));
                    sb.AppendLine("INTO " + tmpSortingSizeCols);
                    sb.AppendLine("FROM KS2_RetailOrder a WITH (NOLOCK) INNER JOIN Sorting b WITH (NOLOCK) ON a.RetailOrderID=b.RetailOrderID");
                    sb.AppendLine("               INNER JOIN SortingGoods c WITH (NOLOCK) ON b.SortingID=c.SortingID");
                    sb.AppendLine("               INNER JOIN SortingDetail d WITH (NOLOCK) ON d.SortingGoodsID=c.SortingGoodsID ");
                    sb.AppendLine("               INNER JOIN Goods g ON c.Goods_No=g.Goods_No");
                    sb.AppendLine("               INNER JOIN vGoodsColor vgc ON c.Goods_No=vgc.Goods_No AND d.ColorID=vgc.ColorID");
                    sb.AppendLine("WHERE ISNULL(a.OperatorStatusID,0)=3  ");
                    // Only orders that are in the caller's temp table and whose OperatorStatusID
                    // is 3 reach the size-column table. A null status counts as 0 and is excluded.
                    sb.AppendFormat("AND EXISTS (SELECT 1 FROM [{0}] T WHERE T.RetailOrderID = A.RetailOrderID ) \n", tmpRetailOrder);

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        Tool.ExecuteNonQueryForLog(cmd);
                    }

                    sb.Length = 0;
                    // p_GetColDataFromSize reads the size-column table and writes to tmpSortingSizeRows.
                    // The final query joins that table on Size, so the join relies on one Size
                    // value per row.
                    sb.AppendLine("exec p_GetColDataFromSize '" + tmpSortingSizeCols + "','" + tmpSortingSizeRows + "'");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        Tool.ExecuteNonQueryForLog(cmd);
                    }

                    sb.Length = 0;
                    // These indexes match the final query: the clustered index serves the join on
                    // RetailOrderID, and the second nonclustered index covers the full join key of
                    // RetailOrderID, Goods_No, ColorID, Long and Size.
                    sb.AppendLine("CREATE CLUSTERED INDEX IX_RetailOrderID ON [dbo].[" + tmpSortingSizeRows + "] (RetailOrderID)");
                    sb.AppendLine("CREATE NONCLUSTERED INDEX IX_RetailOrderList1 ON [dbo].[" + tmpSortingSizeRows + "] (Goods_No, ColorID, Long, Size)");
                    sb.AppendLine("CREATE NONCLUSTERED INDEX IX_RetailOrderList2 ON [dbo].[" + tmpSortingSizeRows + "] (RetailOrderID, Goods_No, ColorID, Long, Size)");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        Tool.ExecuteNonQueryForLog(cmd);
                    }

                    sb.Length = 0;
                    // All selected columns come from KS2_RetailOrder except RetailOrderID, which
                    // equals A.RetailOrderID through the join. With DISTINCT, an order that
                    // matches on several goods lines still appears once.
                    sb.AppendLine("SELECT DISTINCT B.RetailOrderID, A.EOrderID, A.BuyerNo, A.ReceiverName, A.ReceiverState, A.ReceiverCity, A.ReceiverDistrict, A.ReceiverStreet, A.ReceiverAddress");
                    sb.AppendLine("FROM KS2_RetailOrder A");
                    sb.AppendLine("INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID = B.RetailOrderID");
                    // This is a LEFT JOIN, but the WHERE clause below requires KO.Data in a fixed
                    // list, so a customer with no KS2_RefundSortingType option produces no rows.
                    sb.AppendLine("LEFT JOIN KS2_Options KO ON A.KSCustomer_ID = KO.KSCustomer_ID AND KO.[Key] = 'KS2_RefundSortingType'");
                    // A goods line only counts when the same order, goods, color, Long and Size
                    // were found in the sorting data for that order.
                    sb.AppendFormat("INNER JOIN [{0}] T ON T.RetailOrderID  = A.RetailOrderID \n", tmpSortingSizeRows);
                    sb.AppendLine("                 AND T.Goods_No = B.Goods_No AND T.ColorID = B.ColorID AND T.Long = B.Long AND T.Size = B.Size");
                    sb.AppendLine("WHERE 1 = 1");
                    // A returned order needs all of these: OperatorStatusID 3, the customer's
                    // KS2_RefundSortingType option set to one of the two listed values, and a
                    // goods line in one of the listed refund states.
                    sb.AppendLine("AND (ISNULL(A.OperatorStatusID,0) = 3");
                    sb.AppendLine("AND KO.Data IN ('1-自动锁单', '2-自动同意退款')");
                    sb.AppendLine("AND ISNULL(B.RefundStatus, '') IN ('WAIT_SELLER_AGREE', 'WAIT_BUYER_RETURN_GOODS', 'WAIT_SELLER_CONFIRM_GOODS', 'SUCCESS'))");
                    DataSet myDS = null;
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        // The result table is renamed so that the loop below and the caller can
                        // find it by the name KS2_ApplyRefundOrders.
                        myDS = db.ExecuteDataSet(cmd);
                        myDS.Tables[0].TableName = "KS2_ApplyRefundOrders";
                        // Both temp tables are dropped only after the final query has returned,
                        // because that query still joins tmpSortingSizeRows.
                        DatabaseService.DropTable(conn, tmpSortingSizeCols);
                        DatabaseService.DropTable(conn, tmpSortingSizeRows);
                    }


                    // With no matching rows, nothing is restored or locked, and the DataSet is
                    // returned with its empty table.
                    if (myDS.Tables["KS2_ApplyRefundOrders"].Rows.Count > 0)
                    {
                        KS2_RetailOrderProcess retailOrderProcess = new KS2_RetailOrderProcess();
                        foreach (DataRow row in myDS.Tables["KS2_ApplyRefundOrders"].Rows)
                        {
                            // For each returned order, RestoreRetailOrder is called with the
                            // operator "AutoSYSTEM". Then the order's IsLock field is set to true.
                            // These calls run row by row after the query and outside any
                            // transaction.
                            retailOrderProcess.RestoreRetailOrder(row["RetailOrderID"].ToString(), "AutoSYSTEM");
                            retailOrderProcess.UpdateFieldByID(row["RetailOrderID"].ToString(), "IsLock", true);
                        }
                    }
                    return myDS;
                }
            }
            catch (Exception ex)
            {
                // The logged text is whatever SQL the builder held when the exception occurred, so
                // it points to the step that failed.
                Log.Instance.SaveLog("KS2_RetailOrderDelivery(GetRefundOrders)", ex, sb.ToString());
                throw ex;
            }
        }



        /// <summary>
        /// 获取订单邮递特征值
        /// </summary>
        /// <param name="retailOrderID">零售单ID</param> 
        /// <returns>特征值</returns>
        public DataSet GetDeliveryFeature(string retailOrderID)
        {
            var db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    // If the ExChange_StoreRecord table or the Warehouse.QmStoreCode column is
                    // missing, the method returns null instead of a DataSet. Callers must handle
                    // both a null result and an empty one.
                    if (!Generic.ExistsTable("ExChange_StoreRecord") ||
                        !Generic.ExistColumn("Warehouse", "QmStoreCode"))
                    {
                        return null;
                    }
                    // Both joins are LEFT JOINs, so a known order yields one row even without a
                    // warehouse or store record, with null columns in that case. An unknown
                    // RetailOrderID yields an empty table.
                    sb.AppendLine("SELECT TOP 1 B.QmStoreCode,C.ShopID");
                    sb.AppendLine("FROM KS2_RetailOrder A ");
                    sb.AppendLine("LEFT JOIN Warehouse B ON A.Warehouse_No = B.Warehouse_No");
                    // The store record is matched on both the KS customer and the order's
                    // Customer_id as StoreCode.
                    sb.AppendLine("LEFT JOIN ExChange_StoreRecord C ON A.KSCustomer_ID = C.KS_CustomerID AND A.Customer_id = C.StoreCode");
                    sb.AppendLine("WHERE A.RetailOrderID = @RetailOrderID");

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                        return db.ExecuteDataSet(cmd);
                    }
                }
            }
            catch (Exception ex)
            {
                // Under the kingshop log identity the error is logged and then rethrown. Under any
                // other identity it is wrapped in a SqlMsgException with the SQL text, so the
                // final throw is not reached.
                if (GlobalStaticVariable.LogIdentity == LogIdentityEnums.kingshop)
                {
                    Log.Instance.SaveLog("KS2_RetailOrderDelivery(GetDeliveryFeature)", ex, sb.ToString());
                }
                else
                {
                    throw new SqlMsgException(ex, sb.ToString());
                }
                throw ex;
            }
        }

        /// <summary>
        /// 更新订单处理状态为“已发货”
        /// </summary>
        /// <param name="RetailOrderID">零售单号</param>
        /// <param name="UserNo">操作人</param>
        public void UpdateOperatorStatus(string RetailOrderID, string UserNo)
        {
            var db = DatabaseService.NewDatabase();
            DbTransaction tran = null;
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    // Both commands below enlist in this transaction, so Commit makes the
                    // process-order update, the log insert and the status change durable together.
                    // If any of them throws, Commit is never reached.
                    tran = conn.BeginTransaction();


                    sb.Length = 0;
                    // The process-order update and the log insert run only when the order exists
                    // and has a non-empty Customer_id. Otherwise this batch does nothing, and the
                    // status update below still runs.
                    sb.AppendLine("IF EXISTS (SELECT 1 FROM KS2_RetailOrder A WHERE A.RetailOrderID = @RetailOrderID AND ISNULL(A.Customer_id,'') <> '')");
                    sb.AppendLine("BEGIN");
                    // ProcessStatus 3 is written to the KS2_ProcessOrder row of the order.
                    // DeliveryDate and OperatorDate both take the server time.
                    sb.AppendLine("    UPDATE A SET A.DeliveryDate = GETDATE(), OperatorDate = GETDATE(), Operator = @Operator, A.ProcessStatus = 3");
                    sb.AppendLine("     FROM KS2_ProcessOrder A");
                    sb.AppendLine("     WHERE RetailOrderID = @RetailOrderID");
                    sb.AppendLine("");
                    // One log row is written with a new GUID key and the literal type '发货', but
                    // only when a KS2_ProcessOrder row exists for the order.
                    sb.AppendLine("   INSERT INTO KS2_ProcessOrderLog(AutoID, RetailOrderID, [Type], Customer_ID,  Reason,  Remark, OperatorDate, Operator)");
                    sb.AppendLine("   SELECT NEWID(), A.RetailOrderID , '发货', A.Customer_id, '', '', GETDATE(), @Operator");
                    sb.AppendLine("    FROM KS2_RetailOrder A");
                    sb.AppendLine("   WHERE 1 = 1");
                    sb.AppendLine("     AND EXISTS (SELECT 1 FROM KS2_ProcessOrder KPO WHERE A.RetailOrderID = KPO.RetailOrderID)");
                    sb.AppendLine("     AND A.RetailOrderID = @RetailOrderID");
                    sb.AppendLine("END");


                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = tran;
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, RetailOrderID);
                        db.AddInParameter(cmd, "Operator", DbType.AnsiString, UserNo);
                        Tool.ExecuteNonQueryForLog(cmd);
                    }


                    sb.Length = 0;
                    // This update has no condition other than the ID, so OperatorStatusID becomes
                    // 5 whether or not the batch above changed anything.
                    sb.AppendLine("UPDATE KS2_RetailOrder SET OperatorStatusID = 5 WHERE RetailOrderID = @RetailOrderID");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = tran;
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, RetailOrderID);
                        Tool.ExecuteNonQueryForLog(cmd);
                    }

                    tran.Commit();
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_RetailOrderDelivery(UpdateOperatorStatus)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 发货前检查：单据
        /// </summary>
        /// <param name="dsParam"></param>
        /// <param name="userNo"></param>
        /// <returns></returns>
        public ResultDataSet CheckBeforeDelivery(DataSet dsParam, string userNo)
        {
            // Code 0 with an empty message means the check passed. Result still holds the query
            // output, which in that case has an empty table.
            ResultDataSet result = new ResultDataSet();
            result.Code = 0;
            result.Message = "";
            StringBuilder sb = new StringBuilder();
            try
            {
                // The first input table must have RetailOrderID and SortingID columns. The two
                // indexes below are built on them, and the check queries join on them.
                DataTable dt = dsParam.Tables[0];
                var db = DatabaseService.NewDatabase();
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    //创建表
                    var tableName = DatabaseService.DataTableToSqlTmpTable(db, conn, dt);
                    Tool.CreateClusteredIndex(db, conn, sb, tableName, "RetailOrderID");
                    Tool.CreateIndex(db, conn, sb, tableName, "SortingID");

                    //判断JIT订单发货前是否已装箱
                    int intSystemVersion = ConvertService.ConvertToInt(Generic.GetOptions("KS2_SystemVersion"));

                    sb.Clear();
                    // Both branches check only orders with PlatformID 17 and IsJitx equal to 0,
                    // where null counts as 0. Each row returned is an order that has no boxing
                    // record, tagged with Code -500 and a fixed message.
                    if (intSystemVersion == 2)
                    {
                        sb.AppendLine("SELECT  A.RetailOrderID,-500 Code,'JIT订单未装箱，不允许发货' Msg");
                        sb.AppendLine(" FROM [" + tableName + "] A");
                        sb.AppendLine(" INNER JOIN KS2_RetailOrder R ON A.RetailOrderID=R.RetailOrderID AND R.PlatformID=17 AND ISNULL(R.IsJitx,0)=0");
                        sb.AppendLine(" WHERE 1=1");
                        sb.AppendLine(" AND NOT EXISTS (");
                        // With version 2, an order counts as boxed if any Carton row belongs to a
                        // Sorting row of that order.
                        sb.AppendLine("              SELECT 1 FROM  Carton CA");
                        sb.AppendLine("                 INNER JOIN  Sorting CB ON CA.SortingID=CB.SortingID");
                        sb.AppendLine("                      WHERE 1=1");
                        sb.AppendLine("                        AND A.RetailOrderID=CB.RetailOrderID");
                        sb.AppendLine("                )");
                    }
                    else
                    {
                        sb.AppendLine("SELECT  A.RetailOrderID,-500 Code,'JIT订单未装箱，不允许发货' Msg");
                        sb.AppendLine(" FROM [" + tableName + "] A");
                        sb.AppendLine(" INNER JOIN KS2_RetailOrder R ON A.RetailOrderID=R.RetailOrderID AND R.PlatformID=17 AND ISNULL(R.IsJitx,0)=0");
                        sb.AppendLine(" WHERE 1=1");
                        sb.AppendLine(" AND NOT EXISTS (");
                        // For other versions, an order counts as boxed only if a BoxBill row links
                        // the input row's SortingID, as AccBillNo with type 'WareSorting', to a
                        // box whose BoxStatus is 3.
                        sb.AppendLine("              SELECT 1 FROM  BoxBill D");
                        sb.AppendLine("                 INNER JOIN  Boxes BX ON BX.BoxNo=D.BoxNo AND BX.BoxStatus=3");
                        sb.AppendLine("                      WHERE 1=1");
                        sb.AppendLine("                        AND A.SortingID=D.AccBillNo AND D.AccBillType='WareSorting'");
                        sb.AppendLine("                )");
                    }

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        // The query output is kept in Result whether or not the check fails, so
                        // callers can read the per-order codes.
                        DataSet dsresult = Tool.ExecuteQueryForLog(db, cmd, null);
                        result.Result = dsresult;
                        if (dsresult.Tables[0].Rows.Count > 0)
                        {
                            result.Code = 101;
                            // On failure, Code becomes 101 and the message lists every offending
                            // RetailOrderID, joined with commas. For example, orders R1 and R2
                            // give the message prefix followed by "R1,R2".
                            result.Message = "以下JIT订单未装箱，不允许发货：" + string.Join(",", dsresult.Tables[0].AsEnumerable().Select(s => s["RetailOrderID"]));
                            return result;
                        }
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_RetailOrderDelivery(CheckBeforeDelivery)", ex, sb.ToString());
                throw ex;
            }
        }


        /// <summary>
        /// 获取要发货的原订单的发货信息
        /// </summary>
        /// <param name="strRetailOrderID">零售订单编号</param>
        /// <returns>要发货的原订单的发货信息</returns>
        public DataTable GetJITXDeliveryInfo(string strRetailOrderID)
        {
            var db = DatabaseService.NewDatabase();

            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    sb.Clear();
                    // MergedEOrderID is computed for the order by the database function
                    // dbo.GetEOrderIDByRetailOrderID. MergedSn is read unqualified from
                    // KS2_RetailOrder.
                    sb.AppendLine("SELECT A.WarehouseCode, dbo.GetEOrderIDByRetailOrderID(A.RetailOrderID) MergedEOrderID, MergedSn");
                    sb.AppendLine(" FROM KS2_RetailOrder A");
                    sb.AppendLine(" WHERE 1=1");
                    sb.AppendLine(" AND A.RetailOrderID=@RetailOrderID");

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, strRetailOrderID);
                        // The table is copied so the caller gets it detached from the DataSet that
                        // was built for this command. An unknown ID yields an empty table.
                        return db.ExecuteDataSet(cmd).Tables[0].Copy();
                    }
                }
            }
            catch (Exception ex)
            {
                if (GlobalStaticVariable.LogIdentity == LogIdentityEnums.kingshop)
                {
                    Log.Instance.SaveLog("KS2_RetailOrderDelivery(GetJITXDeliveryInfo)", ex, sb.ToString());
                }
                else
                {
                    throw new SqlMsgException(ex, sb.ToString());
                }
                throw ex;
            }
        }
        /// <summary>
        /// 获取要发货的合并订单的分润货号
        /// </summary>
        /// <param name="strRetailOrderID">合并订单编号</param>
        /// <returns>要发货的合并订单的分润货号</returns>
        public DataTable GetJITXDeliveryMergedGoods(string strRetailOrderID)
        {
            var db = DatabaseService.NewDatabase();

            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    DataTable dt = null;
                    sb.Clear();
                    // Rows are the goods lines of every order whose MergeRetailOrderID equals the
                    // given ID, one row per line. SendStatus is a constant integer 0 that the
                    // caller can use to track each line.
                    sb.AppendLine("SELECT a.RetailOrderID, a.MergeRetailOrderID, a.EOrderID, b.BarCode, b.Goods_No, b.Quantity, Cast(0 AS Int) SendStatus");
                    sb.AppendLine("     FROM KS2_RetailOrder a");
                    sb.AppendLine("         INNER JOIN KS2_RetailOrderGoods b on a.RetailOrderID = b.RetailOrderID ");
                    sb.AppendLine(" WHERE 1=1");
                    sb.AppendLine("     AND a.MergeRetailOrderID = @MergeRetailOrderID");

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "MergeRetailOrderID", DbType.AnsiString, strRetailOrderID);
                        // This table stays attached to its DataSet, unlike the copies returned by
                        // the neighbouring methods.
                        dt = db.ExecuteDataSet(cmd).Tables[0];

                    }
                    return dt;
                }
            }
            catch (Exception ex)
            {
                if (GlobalStaticVariable.LogIdentity == LogIdentityEnums.kingshop)
                {
                    Log.Instance.SaveLog("KS2_RetailOrderDelivery(GetJITXDeliveryMergedGoods)", ex, sb.ToString());
                }
                else
                {
                    throw new SqlMsgException(ex, sb.ToString());
                }
                throw ex;
            }
        }
        /// <summary>
        /// 获取发货订单商品信息
        /// </summary>
        /// <param name="strRetailOrderID">零售单ID</param>
        /// <returns>零售订单商品</returns>
        public DataSet GetDeliveryGoods(string strRetailOrderID)
        {
            int intMaxSizeCount = Generic.GetMaxSizeCount();

            var db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.Clear();
                    // All columns of the order's goods lines are returned. A copy of the whole
                    // DataSet is handed back.
                    sb.AppendLine("SELECT A.*");
                    sb.AppendLine(" FROM KS2_RetailOrderGoods A");
                    sb.AppendLine(" WHERE 1=1");
                    sb.AppendLine(" AND A.RetailOrderID=@RetailOrderID");

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, strRetailOrderID);
                        return db.ExecuteDataSet(cmd).Copy();
                    }
                }
            }
            catch (Exception ex)
            {
                if (GlobalStaticVariable.LogIdentity == LogIdentityEnums.kingshop)
                {
                    Log.Instance.SaveLog("KS2_RetailOrderDelivery(GetDeliveryGoods)", ex, sb.ToString());
                }
                else
                {
                    throw new SqlMsgException(ex, sb.ToString());
                }
                throw ex;
            }
        }
        /// <summary>
        /// 判断是否存在未处理的拆分订单信息（对原订单发货时使用）
        /// </summary>
        /// <param name="RetailOrderID">半成品订单号</param>
        /// <returns></returns>
        public int GetIsNotDeliverySplitRetailOrderByRetailOrderID(string RetailOrderID)
        {
            var db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.Length = 0;
                    // The first recursive CTE walks up the SplitRetailOrderID links from the given
                    // order. The order on that chain with an empty SplitRetailOrderID becomes
                    // @OldRetailOrderID. For example, with C split from B and B split from A,
                    // starting at C visits C, B and A, and A is chosen.
                    sb.AppendLine("DECLARE @OldRetailOrderID VARCHAR(255)");
                    sb.AppendLine("SET @OldRetailOrderID = '';");
                    sb.AppendLine("WITH OldRetailOrder AS(");
                    sb.AppendLine("SELECT A.RetailOrderID");
                    sb.AppendLine(", A.SplitRetailOrderID");
                    sb.AppendLine("FROM KS2_RetailOrder A");
                    sb.AppendLine("WHERE A.RetailOrderID =@RetailOrderID");
                    sb.AppendLine("UNION ALL");
                    sb.AppendLine("SELECT B.RetailOrderID");
                    sb.AppendLine(", B.SplitRetailOrderID");
                    sb.AppendLine("FROM OldRetailOrder A");
                    sb.AppendLine("INNER JOIN KS2_RetailOrder B ON A.SplitRetailOrderID = B.RetailOrderID");
                    sb.AppendLine("WHERE 1 = 1)");
                    sb.AppendLine("SELECT @OldRetailOrderID =A.RetailOrderID FROM OldRetailOrder A");
                    sb.AppendLine("WHERE ISNULL(A.SplitRetailOrderID,'') =''");
                    // If no root was found, for example because the order ID does not exist, the
                    // batch selects 0 and stops before the second query.
                    sb.AppendLine("IF (@OldRetailOrderID='')");
                    sb.AppendLine("BEGIN");
                    sb.AppendLine("SELECT 0");
                    sb.AppendLine("RETURN");
                    sb.AppendLine("END;");
                    // The second recursive CTE walks down from the root through every order whose
                    // SplitRetailOrderID points to an order already in the set. It therefore
                    // collects the root, its splits, their splits, and so on.
                    sb.AppendLine("WITH SplitRetailOrder AS( ");
                    sb.AppendLine("SELECT A.RetailOrderID ");
                    sb.AppendLine(",A.SplitRetailOrderID,A.IsSplit ");
                    sb.AppendLine("FROM KS2_RetailOrder A");
                    sb.AppendLine("WHERE A.RetailOrderID = @OldRetailOrderID");
                    sb.AppendLine("UNION ALL ");
                    sb.AppendLine("SELECT B.RetailOrderID");
                    sb.AppendLine(",B.SplitRetailOrderID,B.IsSplit");
                    sb.AppendLine("FROM SplitRetailOrder A");
                    sb.AppendLine("INNER JOIN KS2_RetailOrder B ON A.RetailOrderID = B.SplitRetailOrderID");
                    sb.AppendLine("WHERE 1 = 1)");
                    // The count leaves out the root and the given order, and counts only orders
                    // whose OrderStatusID and OperatorStatusID both differ from 5. In the example,
                    // a sibling D split from A, with neither status at 5, gives 1.
                    sb.AppendLine("SELECT COUNT(A.RetailOrderID) FROM SplitRetailOrder A INNER JOIN KS2_RetailOrder B ON A.RetailOrderID=B.RetailOrderID WHERE A.RetailOrderID<>@OldRetailOrderID AND A.RetailOrderID<>@RetailOrderID AND B.OrderStatusID<>5 AND B.OperatorStatusID<>5");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, RetailOrderID);
                        object count = cmd.ExecuteScalar();
                        // A null or DBNull scalar is treated as 0. Otherwise the first column of
                        // the first result set is converted to an int.
                        if (count == null || count == DBNull.Value)
                        {
                            return 0;
                        }
                        return ConvertService.ConvertToInt(count);
                    }
                }
            }
            catch (Exception ex)
            {
                if (GlobalStaticVariable.LogIdentity == LogIdentityEnums.kingshop)
                {
                    Log.Instance.SaveLog("KS2_RetailOrderDelivery(GetIsNotDeliverySplitRetailOrderByRetailOrderID )", ex, sb.ToString());
                    
                } else {
                    throw new SqlMsgException(ex, sb.ToString());
                }
                throw ex;
            }
        }
        /// <summary>
        /// 获取上传物流单号的商品信息
        /// </summary>
        /// <param name="RetailOrderID">零售单号</param>
        /// <returns></returns>
        public DataSet GetDeliveryGoodsInfoByRetailOrderID(string RetailOrderID,string EOrderID,bool IsAutoRemoveUnqualified)
        {
            var db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.Clear();
                     // The first branch applies when the given ID is the merge target of other
                     // orders. It then keeps only the goods lines whose EOrderGoodsID also appears
                     // on a merged child order with the given EOrderID.
                     sb.AppendLine("IF EXISTS (SELECT 1 FROM KS2_RetailOrder EA WHERE EA.MergeRetailOrderID=@RetailOrderID)");
                     sb.AppendLine(" BEGIN");
                     sb.AppendLine(" \t\tSELECT DISTINCT B.EOrderGoodsID,B.BarCode,B.Quantity,A.LogisticsID ");
                     sb.AppendLine(" \t\tFROM KS2_RetailOrder A");
                     // Only goods lines with a non-empty EOrderGoodsID are returned, in both
                     // branches.
                     sb.AppendLine(" \t\tINNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID=B.RetailOrderID AND ISNULL(B.EOrderGoodsID,'')<>''");
                     sb.AppendLine(" \t\tWHERE 1=1");
                     sb.AppendLine(" \t\t  AND A.RetailOrderID=@RetailOrderID");
                     // A line qualifies if it has a KS2_SortingTemp row for the order, with
                     // KBAutoID equal to the line's AutoID. It also qualifies if the order has a
                     // Customer_id and the line's refund status is neither SUCCESS nor
                     // WAIT_SELLER_AGREE. A line in WAIT_SELLER_AGREE still qualifies when the
                     // customer's KS2_RefundGoodsCanSorting option is '1' or 'TRUE'.
                     sb.AppendLine(" \t\t  AND (EXISTS(SELECT 1 FROM KS2_SortingTemp CA WHERE CA.RetailOrderID=A.RetailOrderID AND CA.KBAutoID=B.AutoID)");
                     sb.AppendLine(" \t\t          OR ( isnull(A.Customer_id,'')<>''");
                     sb.AppendLine(" \t\t                  AND  ISNULL(B.RefundStatus, '') <> 'SUCCESS'");
                     sb.AppendLine(" \t\t        \t\t   AND (ISNULL(B.RefundStatus, '') <> 'WAIT_SELLER_AGREE'");
                     sb.AppendLine(" \t\t        \t\t            OR  EXISTS(SELECT 1 FROM KS2_Options CA");
                     sb.AppendLine(" \t\t        \t\t\t\t\t                    WHERE CA.KSCustomer_ID = A.KSCustomer_ID");
                     sb.AppendLine(" \t\t        \t\t\t\t\t\t\t\t\t\t  AND CA.[Key] = 'KS2_RefundGoodsCanSorting'");
                     sb.AppendLine(" \t\t        \t\t\t\t\t\t\t\t\t\t  AND (CA.[Data] = '1' OR CA.[Data] = 'TRUE'))))");
                     sb.AppendLine(" \t\t\t\t\t )");
                     // This EXISTS limits a merged order to the goods lines that belong to the
                     // child order with the given EOrderID.
                     sb.AppendLine(" \t      AND EXISTS(SELECT 1 FROM KS2_RetailOrder CB ");
                     sb.AppendLine(" \t\t                INNER JOIN KS2_RetailOrderGoods CA ON CA.RetailOrderID=CB.RetailOrderID ");
                     sb.AppendLine(" \t\t                     WHERE 1=1");
                     sb.AppendLine(" \t\t\t\t\t\t\t   AND CB.MergeRetailOrderID=@RetailOrderID");
                     sb.AppendLine(" \t\t\t\t\t\t\t   AND CB.EOrderID=@EOrderID");
                     sb.AppendLine("                                AND CA.EOrderGoodsID=B.EOrderGoodsID");
                     sb.AppendLine(" \t\t\t\t\t\t\t    ");
                     sb.AppendLine(" \t\t             )");
                    // With IsAutoRemoveUnqualified, this condition is ANDed onto the whole WHERE
                    // clause. Lines in SUCCESS or WAIT_SELLER_AGREE are then dropped even if they
                    // have a sorting-temp row or the customer option is set.
                    if (IsAutoRemoveUnqualified)
                    {
                        sb.AppendLine(" AND  ISNULL(B.RefundStatus, '') <> 'SUCCESS' AND ISNULL(B.RefundStatus, '') <> 'WAIT_SELLER_AGREE' ");
                    }
                     sb.AppendLine(" END");
                     sb.AppendLine("ELSE");
                     sb.AppendLine(" BEGIN");
                     // The second branch uses the same goods-line rules without the merged-child
                     // filter, and the EOrderID parameter goes unused.
                     sb.AppendLine(" \t\tSELECT DISTINCT B.EOrderGoodsID,B.BarCode,B.Quantity,A.LogisticsID ");
                     sb.AppendLine(" \t\tFROM KS2_RetailOrder A");
                     sb.AppendLine(" \t\tINNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID=B.RetailOrderID AND ISNULL(B.EOrderGoodsID,'')<>''");
                     sb.AppendLine(" \t\tWHERE 1=1");
                     sb.AppendLine(" \t\t  AND A.RetailOrderID=@RetailOrderID");
                     sb.AppendLine(" \t\t  AND (EXISTS(SELECT 1 FROM KS2_SortingTemp CA WHERE CA.RetailOrderID=A.RetailOrderID AND CA.KBAutoID=B.AutoID)");
                     sb.AppendLine(" \t\t   OR ( isnull(A.Customer_id,'')<>''");
                     sb.AppendLine(" \t\t           AND  ISNULL(B.RefundStatus, '') <> 'SUCCESS'");
                     sb.AppendLine(" \t\t\t\t   AND (ISNULL(B.RefundStatus, '') <> 'WAIT_SELLER_AGREE'");
                     sb.AppendLine(" \t\t\t\t            OR  EXISTS(SELECT 1 FROM KS2_Options CA");
                     sb.AppendLine(" \t\t\t\t\t\t\t                    WHERE CA.KSCustomer_ID = A.KSCustomer_ID");
                     sb.AppendLine(" \t\t\t\t\t\t\t\t\t\t\t\t  AND CA.[Key] = 'KS2_RefundGoodsCanSorting'");
                     sb.AppendLine(" \t\t\t\t\t\t\t\t\t\t\t\t  AND (CA.[Data] = '1' OR CA.[Data] = 'TRUE'))))");
                     sb.AppendLine(" \t\t\t\t\t\t\t\t\t\t\t\t  )");
                    // This is the same optional refund filter as in the first branch, so both
                    // branches apply it consistently.
                    if (IsAutoRemoveUnqualified)
                    {
                        sb.AppendLine(" AND  ISNULL(B.RefundStatus, '') <> 'SUCCESS' AND ISNULL(B.RefundStatus, '') <> 'WAIT_SELLER_AGREE' ");

                    }
                    sb.AppendLine(" END");

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, RetailOrderID);
                        db.AddInParameter(cmd, "EOrderID", DbType.AnsiString, EOrderID);
                        var result = Tool.ExecuteQueryForLog(db, cmd, null);
                        // Only one branch of the IF runs, so the result has a single table, which
                        // callers read by the name GoodsInfo.
                        result.Tables[0].TableName = "GoodsInfo";
                        return result;
                    }

                }
            } catch (Exception ex) {
                Log.Instance.SaveLog("KS2_RetailOrderDelivery.GetEOrderGoodsIDByRetailOrderID(string RetailOrderID, string EOrderID)", ex, sb.ToString());
                throw ex;
            }
        }
    }
}
