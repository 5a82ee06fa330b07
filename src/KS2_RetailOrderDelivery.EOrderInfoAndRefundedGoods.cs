/*
 * Reads and adjusts the data behind shipping a retail order: which logistics codes and express
 * numbers other orders of the same e-commerce order already carry, which e-commerce goods lines
 * belong to the order, whether every sibling order has shipped, and which goods waiting in
 * KS2_SortingTemp have been refunded. Each method builds its SQL text in a StringBuilder and runs
 * it through an Enterprise Library Database obtained from DatabaseService.NewDatabase. The refund
 * methods take a DataTable of retail order IDs and copy it into a temp table on one opened
 * connection. They then chain further temp tables on that connection, so their steps must run in
 * the order written. UpdateSortingGoodsByRefund writes to the sorting documents, and it does so
 * inside one transaction. Most methods log the failing SQL with Log.Instance before rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.Common;
using System.Data;
using Torvoza.Kingshop.Commons;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Torvoza.Common.Dal;

namespace Torvoza.Kingshop.NewDal
{
    /// <summary>
    /// 出货句柄
    /// </summary>
    public partial class KS2_RetailOrderDelivery
    {

        /// <summary>
        /// 根据零售订单号或者电商订单号等获取不同平台相同单号所有单的物流和物流单号信息(去除已发货的单)
        /// </summary>
        /// <param name="retailOrderID">当前发货单</param>
        /// <param name="eorderID">电商单号</param>
        /// <param name="platformID">平台ID</param>
        /// <param name="isIncludeCurrent">是否包含当前发货单</param>
        /// <returns></returns>
        public DataTable GetDeliveryInfoByOrderID(string retailOrderID, string eorderID, int platformID, bool isIncludeCurrent)
        {
            // The builder is declared outside the try so the catch block can log whatever SQL text
            // had been built when the failure happened.
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Length = 0;
                // The LogisticsID column returned is the platform code from KS2_LogisticsAdd, not
                // the internal KS2_Logistics ID. The inner joins drop orders whose logistics has
                // no entry for the order's platform. DISTINCT collapses orders that share the same
                // code and express number into one row.
                sb.AppendLine("SELECT DISTINCT C.PlatformCode AS LogisticsID, A.ExpressNo");
                sb.AppendLine("FROM KS2_RetailOrder A");
                sb.AppendLine("INNER JOIN KS2_Customer KC ON A.KSCustomer_ID = KC.KSCustomer_ID");
                sb.AppendLine("INNER JOIN KS2_Logistics B ON A.LogisticsID = B.LogisticsID");
                sb.AppendLine("INNER JOIN KS2_LogisticsAdd C ON C.LogisticsID = B.LogisticsID AND C.PlatformID = A.PlatformID");
                sb.AppendLine(" WHERE 1 = 1 ");
                // Split and merged orders are skipped. A row counts only if OrderStatusID is 5 or
                // it is the current order, so the current order is included whatever its status
                // unless isIncludeCurrent removes it below.
                sb.AppendLine("AND ISNULL(A.IsSplit,0) = 0 AND ISNULL(A.IsMerge,0) = 0 AND (A.OrderStatusID = 5 OR A.RetailOrderID = @RetailOrderID)");
                sb.AppendLine("AND A.PlatformID = @PlatformID ");
                // LTRIM over the ISNULL'd value drops orders whose express number is null, empty
                // or only spaces, so only orders that already carry a tracking number are
                // returned.
                sb.AppendLine("AND LTRIM(ISNULL(A.ExpressNo,'')) <> ''");
                // Example: current order R1 with EOrderID E1, and order R2 with EOrderID E1,
                // status 5 and express X, both match. With isIncludeCurrent false only R2's code
                // and X remain.
                sb.AppendLine("AND (A.EOrderID = @EOrderID OR A.RetailOrderID = @RetailOrderID)");
                if (!isIncludeCurrent)
                {
                    sb.AppendLine("AND A.RetailOrderID <> @RetailOrderID");
                }

                Database db = DatabaseService.NewDatabase();
                DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString());

                db.AddInParameter(dbCmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                db.AddInParameter(dbCmd, "EOrderID", DbType.AnsiString, eorderID);
                db.AddInParameter(dbCmd, "PlatformID", DbType.Int32, platformID);

                DataSet ds = db.ExecuteDataSet(dbCmd);
                DataTable dt = ds.Tables[0];
                // Callers get null rather than an empty table when nothing matches, so they must
                // check for null before reading rows.
                if (dt.Rows.Count == 0)
                {
                    return null;
                }
                return dt;
            }
            catch (Exception ex)
            {
                // Under the kingshop log identity the error is logged and the original exception
                // is rethrown by the last statement. Otherwise it is wrapped in SqlMsgException
                // with the SQL text, and that last throw is never reached.
                if (GlobalStaticVariable.LogIdentity == LogIdentityEnums.kingshop )
                {
                    Log.Instance.SaveLog("KS2_RetailOrderDelivery.GetDeliveryInfoByOrderID", ex, sb.ToString());
                }
                else
                {
                    throw new SqlMsgException(ex, sb.ToString());
                }
                throw ex;
            }
        }
        /// <summary>
        /// 通过零售单号获取所有相关联的电商订单商品
        /// </summary>
        /// <param name="RetailOrderID">发货单编号</param>
        /// <param name="EOrderID">订单编号</param>
        /// <returns></returns>
        public DataTable GetEOrderGoodsInfoByRetailOrderID(string RetailOrderID, string EOrderID, bool IsAutoRemoveUnqualified)
        {
            // Returns EOrderGoodsID, Heavy (0 when null), Quantity and Logisticsid for the goods
            // lines of RetailOrderID that carry an e-commerce goods ID. A single T-SQL IF/ELSE
            // batch chooses the filter on the server. When another order has been merged into this
            // one, lines are also restricted to goods found on a merged order with the given
            // EOrderID; otherwise EOrderID plays no part in the result.
            Database db = DatabaseService.NewDatabase();

            try
            {
                using (DbConnection dbConn = db.CreateConnection())
                {
                    dbConn.Open();

                    #region 合单和换货合并时只有一个单据存在
                    
                    sb.Clear();

                    #region 合单存在时只有一个被合并的零售单
                    // The IF branch is taken when any KS2_RetailOrder row names this order in
                    // MergeRetailOrderID, that is, when at least one order has been merged into
                    // it.
                    sb.AppendLine("IF EXISTS (SELECT 1 FROM KS2_RetailOrder EA WHERE EA.MergeRetailOrderID=@RetailOrderID)");
                    sb.AppendLine(" BEGIN");
                    sb.AppendLine(" \t\tSELECT DISTINCT B.EOrderGoodsID,ISNULL(A.Heavy,0) as Heavy,B.Quantity,A.Logisticsid ");
                    sb.AppendLine(" \t\tFROM KS2_RetailOrder A");
                    sb.AppendLine(" \t\tINNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID=B.RetailOrderID AND ISNULL(B.EOrderGoodsID,'')<>''");
                    sb.AppendLine(" \t\tWHERE 1=1");
                    sb.AppendLine(" \t\t  AND A.RetailOrderID=@RetailOrderID");
                    // A line qualifies if it is already in KS2_SortingTemp for this order. It also
                    // qualifies if the order has a Customer_id, the line is not refunded with
                    // SUCCESS, and it is either not WAIT_SELLER_AGREE or the customer's
                    // KS2_RefundGoodsCanSorting option is '1' or 'TRUE'. Example: a
                    // WAIT_SELLER_AGREE line not yet in sorting is kept only when that option is
                    // set.
                    sb.AppendLine(" \t\t  AND (EXISTS(SELECT 1 FROM KS2_SortingTemp CA WHERE CA.RetailOrderID=A.RetailOrderID AND CA.KBAutoID=B.AutoID)");
                    sb.AppendLine(" \t\t          OR ( isnull(A.Customer_id,'')<>''");
                    sb.AppendLine(" \t\t                  AND  ISNULL(B.RefundStatus, '') <> 'SUCCESS'");
                    sb.AppendLine(" \t\t        \t\t   AND (ISNULL(B.RefundStatus, '') <> 'WAIT_SELLER_AGREE'");
                    sb.AppendLine(" \t\t        \t\t            OR  EXISTS(SELECT 1 FROM KS2_Options CA");
                    sb.AppendLine(" \t\t        \t\t\t\t\t                    WHERE CA.KSCustomer_ID = A.KSCustomer_ID");
                    sb.AppendLine(" \t\t        \t\t\t\t\t\t\t\t\t\t  AND CA.[Key] = 'KS2_RefundGoodsCanSorting'");
                    sb.AppendLine(" \t\t        \t\t\t\t\t\t\t\t\t\t  AND (CA.[Data] = '1' OR CA.[Data] = 'TRUE'))))");
                    sb.AppendLine(" \t\t\t\t\t )");

                    //合单换货情况
                    sb.AppendLine(" \t      AND EXISTS(SELECT 1 FROM KS2_RetailOrder CB ");
                    sb.AppendLine(" \t\t                INNER JOIN KS2_RetailOrderGoods CA ON CA.RetailOrderID=CB.RetailOrderID ");
                    sb.AppendLine(" \t\t                     WHERE 1=1");
                    // Keeps only lines whose EOrderGoodsID also appears on an order that was
                    // merged into this one and carries the requested EOrderID, so goods from other
                    // merged e-commerce orders are left out.
                    sb.AppendLine(" \t\t\t\t\t\t\t   AND CB.MergeRetailOrderID=@RetailOrderID");
                    sb.AppendLine(" \t\t\t\t\t\t\t   AND CB.EOrderID=@EOrderID");
                    sb.AppendLine("                                AND CA.EOrderGoodsID=B.EOrderGoodsID");
                    sb.AppendLine(" \t\t\t\t\t\t\t    ");
                    sb.AppendLine(" \t\t             )");
                    // When set, SUCCESS and WAIT_SELLER_AGREE lines are removed even if they are
                    // already in KS2_SortingTemp or the customer option would allow them. The same
                    // clause is appended to both branches so the two stay consistent.
                    if (IsAutoRemoveUnqualified) //退货完成的要去除
                    {
                        sb.AppendLine(" AND  ISNULL(B.RefundStatus, '') <> 'SUCCESS' AND ISNULL(B.RefundStatus, '') <> 'WAIT_SELLER_AGREE' ");
                    }
                    sb.AppendLine(" END");
                    #endregion
                    #region 不存在合单
                    // The ELSE branch repeats the same line filter without the merge restriction,
                    // so any change to the qualifying rules has to be made in both branches.
                    sb.AppendLine("ELSE");
                    sb.AppendLine(" BEGIN");
                    sb.AppendLine(" \t\tSELECT DISTINCT B.EOrderGoodsID,ISNULL(A.Heavy,0) as Heavy,B.Quantity,A.Logisticsid  ");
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

                    if (IsAutoRemoveUnqualified) //退货完成的要去除
                    {
                        sb.AppendLine(" AND  ISNULL(B.RefundStatus, '') <> 'SUCCESS' AND ISNULL(B.RefundStatus, '') <> 'WAIT_SELLER_AGREE' ");
                    }

                    sb.AppendLine(" END");
                    #endregion
                    #endregion

                    // The command is bound to the connection opened above and runs the whole
                    // IF/ELSE batch. Only one branch's SELECT executes, so Tables[0] holds that
                    // branch's rows.
                    using (DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = dbConn;
                        db.AddInParameter(dbCmd, "RetailOrderID", DbType.AnsiString, RetailOrderID);
                        db.AddInParameter(dbCmd, "EOrderID", DbType.AnsiString, EOrderID);
                        return Tool.ExecuteQueryForLog(db, dbCmd, null).Tables[0];
                    }
                }
                
            }
            catch (Exception ex)
            {
                // The SQL built so far is logged together with the exception, and the exception is
                // then rethrown to the caller.
                Log.Instance.SaveLog("KS2_RetailOrderDelivery.GetEOrderGoodsIDByRetailOrderID(string RetailOrderID, string EOrderID)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 判断整个订单是否已经完成发货
        /// </summary>
        /// <param name="retailOrderID">零售单号</param>
        /// <param name="eOrderID">电商单号</param>
        /// <param name="platformID">平台Id</param>
        /// <returns></returns>
        public bool CheckingCompletelyDeliver(string retailOrderID, string eOrderID, int platformID)
        {
            try
            {
                sb.Length = 0;
                // Counts the qualifying rows (OperatorStatusID 5 or the current order) and
                // subtracts the number of all candidate rows, so the difference is 0 only when
                // every candidate qualifies. Example: three unsplit, unmerged orders of which two
                // qualify give 2 - 3 = -1, and the method returns false.
                sb.AppendLine("SELECT SUM(CASE WHEN (A.OperatorStatusID = 5 OR A.RetailOrderID = @RetailOrderID) THEN 1 ELSE 0 END)-COUNT(*)");
                sb.AppendLine("FROM KS2_RetailOrder A");
                sb.AppendLine(" WHERE 1 = 1 ");
                sb.AppendLine("AND ISNULL(A.IsSplit,0) = 0 AND ISNULL(A.IsMerge,0) = 0 ");
                sb.AppendLine("AND A.PlatformID = @PlatformID ");
                // Candidates are the current order plus any order on the same platform that shares
                // the e-commerce order ID. Split and merged orders are not counted.
                sb.AppendLine("AND (A.EOrderID = @EOrderID OR A.RetailOrderID = @RetailOrderID)");

                Database db = DatabaseService.NewDatabase();
                DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString());
                db.AddInParameter(dbCmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                db.AddInParameter(dbCmd, "EOrderID", DbType.AnsiString, eOrderID);
                db.AddInParameter(dbCmd, "PlatformID", DbType.AnsiString, platformID);

                object difference = db.ExecuteScalar(dbCmd);

                // With no candidate rows SUM yields NULL, so the result then depends on how
                // ConvertToInt maps a null value.
                return ConvertService.ConvertToInt(difference) == 0;
            }
            catch (Exception ex)
            {
                if (GlobalStaticVariable.LogIdentity == LogIdentityEnums.kingshop )
                {
                    Log.Instance.SaveLog("KS2_RetailOrderDelivery.CheckingCompletelyDeliver", ex, sb.ToString());
                }
                else
                {
                    throw new SqlMsgException(ex, sb.ToString());
                }
                throw ex;
            }
        }

        /// <summary>
        /// 根据零售单号获取电商订单
        /// </summary>
        /// <param name="retailOrderID"></param>
        /// <returns></returns>
        public DataTable GetEOrderInfoByRetailOrderID(string retailOrderID)
        {
            StringBuilder sb = new StringBuilder();
            sb.Length = 0;
            // Starts from this order's goods lines that are in KS2_SortingTemp. It follows each
            // line's EOrderGoodsID to every retail goods line carrying the same ID, including
            // lines on other retail orders. It returns the distinct e-commerce order IDs of those
            // orders.
            sb.AppendLine(" SELECT DISTINCT D.EOrderID");
            sb.AppendLine(" FROM KS2_SortingTemp A");
            sb.AppendLine("     INNER JOIN KS2_RetailOrderGoods B ON A.KBAutoID = B.AutoID");
            sb.AppendLine("     INNER JOIN KS2_RetailOrderGoods C ON B.EOrderGoodsID = C.EOrderGoodsID ");
            sb.AppendLine("     INNER JOIN KS2_RetailOrder D ON C.RetailOrderID = D.RetailOrderID");
            sb.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID ");
            // The comparison with '' excludes both NULL and empty EOrderID values. The platform
            // list then limits the results to those three platform IDs.
            sb.AppendLine("     AND D.EOrderID > '' ");
            sb.AppendLine("     AND D.PlatformID IN (1, 20, 36) ");

            Database db = DatabaseService.NewDatabase();
            DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString());

            db.AddInParameter(dbCmd, "RetailOrderID", DbType.AnsiString, retailOrderID);

            // There is no try/catch here, so database errors reach the caller without being
            // logged. An empty table, not null, is returned when nothing matches.
            DataSet ds = db.ExecuteDataSet(dbCmd);
            return ds.Tables[0];
        }

        /// <summary>
        /// 根据零售单号获取待发货部分退货单
        /// </summary>
        /// <param name="retailorder"></param>
        /// <returns></returns>
        public DataSet GetSortingTempRefundData(DataTable retailorder)
        {
            // Returns one table of RetailOrderID, Goods_No, BarCode and ExpressNo rows for goods
            // in KS2_SortingTemp that count as refunded for the given orders. These are lines
            // refunded with SUCCESS. They also include gift lines, matched by barcode, from merged
            // orders whose non-gift goods are all refunded.
            StringBuilder sb = new StringBuilder();
            Database db = DatabaseService.NewDatabase();

            try
            {

                // Every step runs on this one opened connection, the same one passed to
                // DataTableToSqlTmpTable and used to create the temp tables that later steps join
                // to and insert into.
                using (DbConnection dbConn = db.CreateConnection())
                {
                    dbConn.Open();
                    //建立零售订单临时表
                    string tmpRetailOrder = DatabaseService.DataTableToSqlTmpTable(db, dbConn, retailorder);

                    // Only a name is produced here. The table itself is created by the SELECT ...
                    // INTO below, so that step must run before the INSERT that targets it.
                    string tmpPartRefund = DatabaseService.NewTempTableName();
                    #region  退货单，有一件就算
                    sb.Length = 0;
                    sb.AppendLine("SELECT B.RetailOrderID,B.Goods_No,B.BarCode,D.ExpressNo ");
                    sb.AppendLine("INTO " + tmpPartRefund + " ");
                    sb.AppendLine("FROM KS2_SortingTemp A ");
                    sb.AppendLine("INNER JOIN KS2_RetailOrderGoods B ON A.KBAutoID=b.AutoID AND A.RetailOrderID = B.RetailOrderID");
                    sb.AppendLine("INNER JOIN " + tmpRetailOrder + " C ON C.RetailOrderID=B.RetailOrderID");
                    sb.AppendLine("INNER JOIN KS2_RetailOrder D ON D.RetailOrderID=B.RetailOrderID");
                    // A single SUCCESS-refunded line is enough, whatever the rest of the order
                    // holds, and ExpressNo is taken from the order itself. Lines must match
                    // KS2_SortingTemp on both AutoID and RetailOrderID.
                    sb.AppendLine("WHERE (ISNULL(B.RefundStatus, '') = 'SUCCESS')");

                    using (DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = dbConn;
                        dbCmd.ExecuteNonQuery();
                    }
                    #endregion

                    #region  换货，只有一件退款 否则现实避免这个Bug
                    // Collects orders merged into one of the input orders (their
                    // MergeRetailOrderID is an input ID) whose non-gift goods are all refunded
                    // with SUCCESS.
                    string tmpFullyRefundedMergedOrder = DatabaseService.NewTempTableName();
                    sb.Length = 0;
                    sb.AppendLine("SELECT A.RetailOrderID INTO " + tmpFullyRefundedMergedOrder + " ");
                    sb.AppendLine("FROM KS2_RetailOrder A ");
                    sb.AppendLine("INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID=B.RetailOrderID");
                    sb.AppendLine("INNER JOIN " + tmpRetailOrder + " C ON C.RetailOrderID=A.MergeRetailOrderID");
                    // Gift lines are filtered out before grouping. An order that has only gift
                    // lines therefore forms no group and is never listed.
                    sb.AppendLine("WHERE ISNULL(B.IsGiftGoods,0) = 0 ");
                    sb.AppendLine("GROUP BY A.RetailOrderID ");
                    // The HAVING sum counts non-SUCCESS lines. Example: a merged order with two
                    // non-gift lines, both SUCCESS, sums to 0 and is kept. One SUCCESS line and
                    // one pending line sum to 1, and the order is dropped.
                    sb.AppendLine("HAVING SUM(CASE WHEN (ISNULL(B.RefundStatus, '') <> 'SUCCESS' ) THEN 1 ELSE 0 END) = 0");

                    using (DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = dbConn;
                        dbCmd.ExecuteNonQuery();
                    }
                    #endregion

                    #region 非换货商品退货完成的要记录，同时扫码赠品没退货，也要合并发货单发货

                    sb.Length = 0;
                    // Each fully refunded merged order's gift lines are matched by BarCode to gift
                    // lines of the order it was merged into that sit in KS2_SortingTemp. Those
                    // target gift lines are added under the target order's ID and ExpressNo.
                    // Example: merged order M, fully refunded, holds gift barcode X, and target T
                    // holds gift X in sorting, so the row (T, X's Goods_No, X, T's ExpressNo) is
                    // added.
                    sb.AppendLine("INSERT INTO " + tmpPartRefund);
                    sb.AppendLine("SELECT C.RetailOrderID,D.Goods_No,D.BarCode,C.ExpressNo");
                    sb.AppendLine("FROM KS2_RetailOrder A ");
                    sb.AppendLine("INNER JOIN KS2_RetailOrderGoods B On A.RetailOrderID = B.RetailOrderID AND ISNULL(B.IsGiftGoods,0) = 1");
                    sb.AppendLine("INNER JOIN KS2_RetailOrder C On A.MergeRetailOrderID = C.RetailOrderID");
                    //扫码赠品
                    sb.AppendLine("INNER JOIN KS2_RetailOrderGoods D On C.RetailOrderID = D.RetailOrderID AND B.BarCode = D.BarCode AND ISNULL(D.IsGiftGoods,0) = 1");
                    sb.AppendLine("INNER JOIN KS2_SortingTemp E ON D.AutoID=E.KBAutoID");
                    sb.AppendLine("INNER JOIN " + tmpFullyRefundedMergedOrder + " T ON T.RetailOrderID=A.RetailOrderID");

                    using (DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = dbConn;
                        dbCmd.ExecuteNonQuery();
                    }
                    #endregion

                    sb.Length = 0;
                    // DISTINCT removes repeats, such as a line found by both the direct refund
                    // step and the gift step, or one target line matched by several source rows.
                    sb.AppendLine("SELECT DISTINCT RetailOrderID, Goods_No, BarCode, ExpressNo FROM [" + tmpPartRefund + "] ");

                    using (DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = dbConn;
                        // The DataSet is read while the connection is still open, so the temp
                        // table built on it is still reachable.
                        return db.ExecuteDataSet(dbCmd);
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_RetailOrderDelivery(GetSortingTempRefundData)", ex, sb.ToString());
                throw ex;
            }
        }
        /// <summary>
        /// 获取订单中未完成的退货
        /// </summary>
        /// <param name="retailorder"></param>
        /// <returns></returns>
        public DataSet GetWholeOrderRefundData(DataTable retailorder)
        {
            // Returns the RetailOrderIDs among the input orders whose non-gift lines in
            // KS2_SortingTemp are all refunded with SUCCESS. These are the orders with nothing
            // left to ship from the sorting list.
            StringBuilder sb = new StringBuilder();
            Database db = DatabaseService.NewDatabase();

            try
            {
                using (DbConnection dbConn = db.CreateConnection())
                {
                    dbConn.Open();
                    //建立零售订单临时表
                    string tmpRetailOrder = DatabaseService.DataTableToSqlTmpTable(db, dbConn, retailorder);
                    // A clustered index on RetailOrderID is built on the input temp table before
                    // the join. The builder is passed in for this and is reset right after.
                    Tool.CreateClusteredIndex(db, dbConn, sb, tmpRetailOrder, "RetailOrderID");

                    sb.Length = 0;
                    sb.AppendLine("SELECT B.RetailOrderID FROM KS2_SortingTemp A ");
                    sb.AppendLine("INNER JOIN KS2_RetailOrderGoods B ON A.KBAutoID=b.AutoID AND A.RetailOrderID = B.RetailOrderID");
                    sb.AppendLine("INNER JOIN " + tmpRetailOrder + " C ON C.RetailOrderID=B.RetailOrderID");
                    sb.AppendLine("INNER JOIN KS2_RetailOrder D ON D.RetailOrderID=B.RetailOrderID");
                    sb.AppendLine("WHERE ISNULL(B.IsGiftGoods,0) = 0 ");
                    sb.AppendLine("group by b.RetailOrderID ");
                    // Only lines present in KS2_SortingTemp are counted. Example: an order with
                    // three non-gift lines in sorting, all SUCCESS, sums to 0 and is returned. An
                    // order whose sorting lines are all gifts forms no group and is not returned.
                    sb.AppendLine("having sum(case when (ISNULL(B.RefundStatus, '') <> 'SUCCESS' ) then 1 else 0 END)  =0");

                    using (DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = dbConn;
                        return db.ExecuteDataSet(dbCmd);
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_RetailOrderDelivery(GetWholeOrderRefundData)", ex, sb.ToString());
                throw ex;
            }
        }
        /// <summary>
        /// 更新待发货单已退货商品
        /// </summary>
        /// <param name="retailorder"></param>
        /// <param name="remarkPrefix"></param>
        public void UpdateSortingGoodsByRefund(DataTable retailorder, string remarkPrefix = "强制发货剔除商品")
        {
            // Removes refunded goods from pending sorting documents for the given orders. It first
            // builds a temp table of refunded quantities per sorting, goods, color, inner length,
            // size and KBAutoID, and pivots it into S1..Sn columns. In one transaction it then
            // subtracts those sizes from SortingDetail and recomputes SortingGoods.Quantity. It
            // also appends a remark to Sorting and deletes emptied detail, goods and
            // KS2_SortingTemp rows.
            StringBuilder sb = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            // The transaction is declared here but started only after all temp tables are built,
            // so creating the temp tables is not part of it.
            DbTransaction dbTran = null;

            try
            {
                using (DbConnection dbConn = db.CreateConnection())
                {
                    dbConn.Open();
                    sb.Length = 0;

                    #region 部分退货处理
                    string tmpPartRefund = DatabaseService.NewTempTableName();
                    //建立零售订单临时表
                    string tmpRetailOrder = DatabaseService.DataTableToSqlTmpTable(db, dbConn, retailorder);

                    sb.Length = 0;
                    // Selects orders that still have at least one non-SUCCESS non-gift line in
                    // sorting, the opposite test to GetWholeOrderRefundData. Orders refunded in
                    // full are therefore not handled by this method.
                    sb.AppendLine("SELECT B.RetailOrderID  INTO " + tmpPartRefund + " FROM KS2_SortingTemp A ");
                    sb.AppendLine("INNER JOIN KS2_RetailOrderGoods B ON A.KBAutoID=b.AutoID AND A.RetailOrderID = B.RetailOrderID");
                    sb.AppendLine("INNER JOIN " + tmpRetailOrder + " C ON C.RetailOrderID=B.RetailOrderID");
                    sb.AppendLine("INNER JOIN KS2_RetailOrder D ON D.RetailOrderID=B.RetailOrderID");
                    sb.AppendLine("WHERE ISNULL(B.IsGiftGoods,0) = 0 ");
                    sb.AppendLine("group by b.RetailOrderID ");
                    sb.AppendLine("having sum(case when (ISNULL(B.RefundStatus, '') <> 'SUCCESS' ) then 1 else 0 END) <> 0");

                    using (DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = dbConn;
                        dbCmd.ExecuteNonQuery();
                    }

                    string tmpRefundGoods = DatabaseService.NewTempTableName();
                    sb.Length = 0;
                    // The refunded lines of those partly refunded orders are summed per order,
                    // sorting, goods, color, inner length, size name and KBAutoID. Color and
                    // length come from the BarCode table, and the size column name comes from
                    // vGoodsSize.
                    sb.AppendLine("select a.RetailOrderID,c.SortingID,B.Goods_no,B.ColorID,B.Long");
                    sb.AppendLine(",D.FieldName Size,SUM(a.Quantity) Quantity,C.KBAutoID INTO " + tmpRefundGoods);
                    sb.AppendLine("from KS2_RetailOrderGoods A ");
                    sb.AppendLine("INNER JOIN BarCode B On A.BarCode=B.BarCode");
                    sb.AppendLine("INNER JOIN KS2_SortingTemp C ON A.AutoID=C.KBAutoID");
                    sb.AppendLine("INNER JOIN vGoodsSize D ON D.Size=B.Size AND D.Goods_no=B.Goods_no");
                    sb.AppendLine("INNER JOIN " + tmpPartRefund + " E ON E.RetailOrderID=A.RetailOrderID");
                    sb.AppendLine("WHERE (ISNULL(a.RefundStatus, '') = 'SUCCESS' )");
                    sb.AppendLine("group by a.RetailOrderID,c.SortingID,B.Goods_no,B.ColorID,B.Long,D.FieldName,C.KBAutoID");
                    using (DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = dbConn;
                        dbCmd.ExecuteNonQuery();
                    }

                    #endregion


                    #region 换货 1,判断换货单的原零售订单下是否还有商品，若商品退货则出货的时候不需要考虑
                    // Finds merged source orders whose own non-gift lines are all refunded and
                    // whose target order already has refunded goods in tmpRefundGoods. A target
                    // with no refunded line of its own is never examined.
                    string tmpFullyRefundedMergedOrder = DatabaseService.NewTempTableName();
                    sb.Length = 0;
                    sb.AppendLine("SELECT A.RetailOrderID INTO " + tmpFullyRefundedMergedOrder + " ");
                    sb.AppendLine("FROM KS2_RetailOrder A ");
                    sb.AppendLine("INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID=B.RetailOrderID");
                    sb.AppendLine("INNER JOIN " + tmpRefundGoods + " C ON C.RetailOrderID=A.MergeRetailOrderID");
                    sb.AppendLine("WHERE ISNULL(B.IsGiftGoods,0) = 0 ");
                    sb.AppendLine("GROUP BY A.RetailOrderID ");
                    sb.AppendLine("HAVING SUM(CASE WHEN (ISNULL(B.RefundStatus, '') <> 'SUCCESS' ) THEN 1 ELSE 0 END) = 0");

                    using (DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = dbConn;
                        dbCmd.ExecuteNonQuery();
                    }

                    #endregion
                    #region 换货 2,,非换货商品退货完成的要记录，同时扫码赠品没退货，也要合并发货单发货 比赛如有 1-2-1情形
                    //非换货商品退货完成的要记录
                    sb.Length = 0;
                    // Adds the target order's gift lines in sorting that match those source
                    // orders' gift lines by barcode, so they are removed together with the
                    // refunded goods. Quantity is summed from the source gift lines (B), while
                    // goods, color, length and size come from the target line (D).
                    sb.AppendLine("INSERT INTO " + tmpRefundGoods);
                    sb.AppendLine("SELECT C.RetailOrderID,E.SortingID,D.Goods_no,D.ColorID,D.Long,GS.FieldName Size,SUM(B.Quantity) Quantity,E.KBAutoID");
                    sb.AppendLine("FROM KS2_RetailOrder A ");
                    sb.AppendLine("INNER JOIN KS2_RetailOrderGoods B On A.RetailOrderID = B.RetailOrderID AND ISNULL(B.IsGiftGoods,0) = 1");
                    sb.AppendLine("INNER JOIN KS2_RetailOrder C On A.MergeRetailOrderID = C.RetailOrderID");
                    //扫码赠品
                    sb.AppendLine("INNER JOIN KS2_RetailOrderGoods D On C.RetailOrderID = D.RetailOrderID AND B.BarCode = D.BarCode AND ISNULL(D.IsGiftGoods,0) = 1");
                    sb.AppendLine("INNER JOIN KS2_SortingTemp E ON D.AutoID=E.KBAutoID");
                    // BC supplies no columns. This join only drops source gift lines whose barcode
                    // is missing from BarCode.
                    sb.AppendLine("INNER JOIN BarCode BC On B.BarCode=BC.BarCode");
                    sb.AppendLine("INNER JOIN vGoodsSize GS ON GS.Size=D.Size AND GS.Goods_no=D.Goods_no");
                    sb.AppendLine("INNER JOIN " + tmpFullyRefundedMergedOrder + " T ON T.RetailOrderID=A.RetailOrderID");
                    sb.AppendLine("GROUP BY C.RetailOrderID,E.SortingID,D.Goods_no,D.ColorID,D.Long,GS.FieldName,E.KBAutoID");

                    using (DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = dbConn;
                        dbCmd.ExecuteNonQuery();
                    }
                    #endregion

                    #region  最后根据tmpRefundGoods进行尺码横转
                    // The pivot source is the same table as tmpRefundGoods. The name is copied
                    // into a second variable because both names are reassigned to pivot results
                    // below.
                    string tmpRefundSizeTable = tmpRefundGoods;
                    // The size count sets how many S columns the loop handles, from S1 up to that
                    // number. With 0, setSql stays a self-assignment and quantitySql stays 0.
                    int maxSizeCount = Torvoza.Fgs.DAL.Generic.GetMaxSizeCount();
                    // The string starts with a self-assignment that changes nothing, so each size
                    // iteration can add ",B.Sn=..." with a leading comma. With maxSizeCount = 2 it becomes
                    // "
                    // B.SortingGoodsID=B.SortingGoodsID,B.S1=ISNULL(B.S1,0)-ISNULL(C.S1,0),B.S2=ISNULL(B.S2,0)-ISNULL(C.S2,0)".
                    string setSql = " B.SortingGoodsID=B.SortingGoodsID";
                    // The string starts at " 0" so each size adds " +ISNULL(A.Sn,0)". With maxSizeCount = 2
                    // it is " 0 +ISNULL(A.S1,0) +ISNULL(A.S2,0)", which is used both to recompute
                    // totals and to find rows that are now zero.
                    string quantitySql = " 0";
                    // One CASE per size is appended, and each emits text only for a non-zero
                    // quantity. With S1=2 and S2=0 only the S1 entry appears in the remark.
                    string sizeDesc = " '' ";
                    sb.Length = 0;
                    //填充
                    for (int i = 1; i <= maxSizeCount; i++)
                    {
                        // Each size gets one zero-quantity placeholder row whose Size is S1..Sn,
                        // so the pivot creates every S column even when no refunded goods use that
                        // size. setSql, quantitySql and sizeDesc refer to all of these columns.
                        // The placeholder rows carry a placeholder SortingID, so they match no
                        // real sorting in the updates.
                        sb.AppendLine("INSERT INTO " + tmpRefundSizeTable + "(RetailOrderID,SortingID,Goods_no,ColorID,Long,Size,Quantity,KBAutoID)");
                        sb.AppendLine(string.Format("VALUES('填充','填充','','','','S{0}',0,NEWID())", i));
                        //更新填充
                        setSql += string.Format(",B.S{0}=ISNULL(B.S{1},0)-ISNULL(C.S{2},0)", i, i, i);

                        quantitySql += string.Format(" +ISNULL(A.S{0},0)", i);
                        sizeDesc += string.Format("+ CASE WHEN ISNULL(tmp1.S{0},0)=0 THEN '' ELSE '尺码:S{1},数量:'+ CAST(tmp1.S{2} as varchar) END", i, i, i);
                    }
                    // The placeholder inserts run here. The two VerticalTohorizontal calls that
                    // follow, made with different extra arguments, pivot Size values into columns.
                    // One result replaces tmpRefundGoods for the KS2_SortingTemp delete, and the
                    // other replaces tmpRefundSizeTable for the SortingDetail, SortingGoods and
                    // Sorting statements.
                    using (DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = dbConn;
                        dbCmd.ExecuteNonQuery();
                    }
                    //先根据SortingID，Goods_no,ColorID,Long做融合
                    tmpRefundGoods = Torvoza.Common.Dal.Commons.VerticalTohorizontal(db, dbConn, tmpRefundSizeTable, "Size", new Dictionary<string, string>() { { "", "Quantity" } });
                    //尺码横转
                    tmpRefundSizeTable = Torvoza.Common.Dal.Commons.VerticalTohorizontal(db, dbConn, tmpRefundSizeTable, "Size", new Dictionary<string, string>() { { "", "Quantity" } }, null, new List<string>() { "KBAutoID" });
                    #endregion

                    // The writes below all share this transaction and are committed together at
                    // the end. An exception before Commit leaves them uncommitted.
                    dbTran = dbConn.BeginTransaction();

                    #region 更新待发货货单
                    //更新sortinggoods
                    sb.Length = 0;
                    // Subtracts refunded quantities size by size, matching detail rows on sorting,
                    // goods, color and inner length. Example: a detail row with S1=3 and S2=1,
                    // against refunded S1=1 and S2=1, becomes S1=2 and S2=0.
                    sb.AppendLine("UPDATE B SET " + setSql + " from SortingGoods A ");
                    sb.AppendLine("INNER JOIN SortingDetail B ON A.SortingGoodsID=B.SortingGoodsID");
                    sb.AppendLine("INNER JOIN " + tmpRefundSizeTable + " C ON A.SortingID=C.SortingID AND A.Goods_No=C.Goods_No  AND B.ColorID=C.ColorID AND B.Long=C.Long");
                    sb.AppendLine("");
                    using (DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = dbConn;
                        dbCmd.Transaction = dbTran;
                        dbCmd.ExecuteNonQuery();
                    }
                    //更新Quantity
                    sb.Length = 0;
                    // Recomputes each affected SortingGoods.Quantity as the sum of S1..Sn over its
                    // detail rows; for example, details (2,0) and (1,3) give 6. The join is on
                    // SortingID only, so every goods row of an affected sorting is recomputed from
                    // its details.
                    sb.AppendLine("UPDATE B SET B.Quantity=(SELECT  SUM(" + quantitySql + ") FROM  SortingDetail A WHERE A.SortingGoodsID=B.SortingGoodsID) from");
                    sb.AppendLine(" SortingGoods B ");
                    sb.AppendLine("INNER JOIN " + tmpRefundSizeTable + " C ON B.SortingID=C.SortingID");
                    using (DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = dbConn;
                        dbCmd.Transaction = dbTran;
                        dbCmd.ExecuteNonQuery();
                    }
                    #region  更新备注
                    // The correlated subquery uses FOR XML PATH('') to join, for the outer Sorting
                    // row A, one bracketed entry per matching goods row into a single string. Each
                    // entry lists the goods, color, inner length and every non-zero refunded size
                    // with its quantity.
                    string sqlRemarkTmp = @"select '['+SG1.SortingGoodsID+'货号:'+SG1.Goods_No+',颜色:'+tmp1.ColorID+',内长'+tmp1.Long+','+" + sizeDesc + @"+']'
                                            FROM  SortingGoods SG1 
                                            INNER JOIN  " + tmpRefundSizeTable + @" tmp1 ON  SG1.SortingID=tmp1.SortingID AND SG1.Goods_No=tmp1.Goods_No
                                            WHERE SG1.SortingID=A.SortingID
                                            FOR XML PATH('')";
                    sb.Length = 0;
                    // The existing remark is cast to varchar(max) and kept, then a comma, the
                    // prefix and the generated list are appended; a null prefix adds nothing. When
                    // a sorting matches several refund rows, each match computes the same text,
                    // since the subquery depends only on A.SortingID.
                    sb.AppendLine("UPDATE A SET A.Remark=ISNULL(CAST(A.Remark as varchar(max)),'')+','+ISNULL(@RemarkPrefix,'')+(" + sqlRemarkTmp + ") from Sorting A ");
                    sb.AppendLine("INNER JOIN " + tmpRefundSizeTable + " C ON A.SortingID=C.SortingID");
                    using (DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = dbConn;
                        dbCmd.Transaction = dbTran;
                        db.AddInParameter(dbCmd, "RemarkPrefix", DbType.AnsiString, remarkPrefix);
                        dbCmd.ExecuteNonQuery();
                    }
                    //删除数量为0的sortingGoods
                    #endregion

                    #region 最后界别删除SortingGoods、SortingDetail、KS2_SortingTemp

                    sb.Length = 0;
                    // Deletes detail rows whose sizes add up to 0 after the subtraction, for
                    // example S1=0 and S2=0. Goods rows of affected sortings whose recomputed
                    // Quantity is 0 are then deleted.
                    sb.AppendLine("DELETE A FROM SortingGoods B ");
                    sb.AppendLine("INNER JOIN SortingDetail A ON A.SortingGoodsID=B.SortingGoodsID");
                    sb.AppendLine("INNER JOIN " + tmpRefundSizeTable + " C ON B.SortingID=C.SortingID AND B.Goods_No=C.Goods_No  AND A.ColorID=C.ColorID AND A.Long=C.Long");
                    sb.AppendLine("WHERE (" + quantitySql + ")=0");
                    sb.AppendLine("DELETE A FROM SortingGoods A ");
                    sb.AppendLine("INNER JOIN " + tmpRefundSizeTable + " C ON A.SortingID=C.SortingID ");
                    sb.AppendLine("WHERE A.Quantity=0");


                    //删除KS2_SortingTemp,只在SortingGoods全部删除后执行

                    sb.AppendLine("DELETE A FROM KS2_SortingTemp A");
                    // KS2_SortingTemp rows for the refunded lines are removed last, matched on
                    // sorting, retail order and KBAutoID.
                    sb.AppendLine("INNER JOIN " + tmpRefundGoods + " B ON B.SortingID=A.SortingID AND A.RetailOrderID=B.RetailOrderID  AND A.KBAutoID=B.KBAutoID");

                    // The three DELETE statements run as one batch in this command, in the order
                    // written.
                    using (DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = dbConn;
                        dbCmd.Transaction = dbTran;
                        dbCmd.ExecuteNonQuery();
                    }
                    #endregion

                    #endregion
                    dbTran.Commit();
                }

            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_RetailOrderDelivery(UpdateSortingGoodsByRefund)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 发货时原订单已经变化
        /// </summary>
        /// <param name="RetailOrderID"></param>
        /// <param name="OrderStatusID"></param>
        public void UpdataOperatorStatusDiff(string RetailOrderID, Int32 OrderStatusID)
        {
            // Sets the OrderStatusID of one retail order. The WHERE clause skips the write when
            // the status already equals the new value, so repeating the call changes no row. An
            // unknown RetailOrderID also changes nothing and raises no error.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Length = 0;
           
                sb.AppendLine("UPDATE KS2_RetailOrder SET [OrderStatusID] = @OrderStatusID");                
                sb.AppendLine(" WHERE RetailOrderID=@RetailOrderID");
                sb.AppendLine("AND  [OrderStatusID]<>@OrderStatusID");

                using (DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(dbCmd, "OrderStatusID", DbType.Int32, OrderStatusID);
                    db.AddInParameter(dbCmd, "RetailOrderID", DbType.AnsiString, RetailOrderID);

                    db.ExecuteNonQuery(dbCmd);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_RetailOrderProcess(UpdataOperatorStatusByEOrderID)", ex, sb.ToString());
                throw ex;
            }
        }
    }
}
