/*
 * Data-access helpers for retail-order delivery: SQL queries that find which platform-order goods
 * a retail order may ship, assembly and saving of data for a JD warehouse upload, bill-number
 * helpers, an upload-status log insert, and reflection-based plugin hooks. Most methods open their
 * own connection from DatabaseService.NewDatabase, build SQL in a StringBuilder, and on failure
 * log that SQL text before rethrowing. GetDeliveryForJDUpload only returns a delivery whose
 * JDDeliveryNo is still empty, and SaveJDDeliveryNo only fills an empty one, so a saved delivery
 * drops out of later uploads. The plugin hooks depend on CreatePluginInstance having been called
 * first, because it sets the pluginType and pluginObject fields they read.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using Torvoza.Core;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data.Common;
using Torvoza.Kingshop.Commons;
using Torvoza.Common.Dal;
using Torvoza.Sms;

namespace Torvoza.Kingshop.NewDal
{
    public partial class KS2_RetailOrderDelivery
    {

        #region 属性
        /// <summary>
        /// Loaded type of the optional plugin. CreatePluginInstance sets it, and the four Override
        /// methods use it to find plugin methods by name.
        /// </summary>
        public Type pluginType = null;
        /// <summary>
        /// Instance that the plugin methods are invoked on. While it is null, every hook returns
        /// false or an empty string.
        /// </summary>
        public Object pluginObject = null;
        #endregion 属性

        #region 订单发货查询
        /// <summary>
        /// 根据零售单ID和平台订单ID查询平台订单商品ID的sql语句（返回：EOrderGoodsID）
        /// </summary>
        /// <param name="RetailOrderID">零售单ID</param>
        /// <param name="EOrderID">平台订单ID</param>
        /// <param name="isSplit">是否拆单发货</param>
        /// <returns>平台订单商品ID的sql语句</returns>
        public string GetEOrderGoodsIDByRetailOrderID(string RetailOrderID, string EOrderID,  bool isSplit,bool IsAutoRemoveUnqualified)
        {
            // Returns the distinct platform goods IDs of the retail order's qualifying rows as one
            // comma-joined string, for example "101,102", or "" when no row qualifies.
            Database db = DatabaseService.NewDatabase();
            StringBuilder result = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.Clear();
                        // This branch runs when the order is a merge target, meaning other retail
                        // orders have MergeRetailOrderID equal to it. A row qualifies if it was
                        // sorted in KS2_SortingTemp, or if the order has a Customer_id and the
                        // row's refund is neither SUCCESS nor WAIT_SELLER_AGREE. A pending refund
                        // still qualifies when the customer's KS2_RefundGoodsCanSorting option is
                        // '1' or 'TRUE'.
                        sb.AppendLine("IF EXISTS (SELECT 1 FROM KS2_RetailOrder EA WHERE EA.MergeRetailOrderID=@RetailOrderID)");
                        sb.AppendLine(" BEGIN");
                        sb.AppendLine(" 		SELECT DISTINCT B.EOrderGoodsID ");
                        sb.AppendLine(" 		FROM KS2_RetailOrder A");
                        sb.AppendLine(" 		INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID=B.RetailOrderID AND ISNULL(B.EOrderGoodsID,'')<>''");
                        sb.AppendLine(" 		WHERE 1=1");
                        sb.AppendLine(" 		  AND A.RetailOrderID=@RetailOrderID");
                        sb.AppendLine(" 		  AND (EXISTS(SELECT 1 FROM KS2_SortingTemp CA WHERE CA.RetailOrderID=A.RetailOrderID AND CA.KBAutoID=B.AutoID)");
                        sb.AppendLine(" 		          OR ( isnull(A.Customer_id,'')<>''");
                        sb.AppendLine(" 		                  AND  ISNULL(B.RefundStatus, '') <> 'SUCCESS'");
                        sb.AppendLine(" 		        		   AND (ISNULL(B.RefundStatus, '') <> 'WAIT_SELLER_AGREE'");
                        sb.AppendLine(" 		        		            OR  EXISTS(SELECT 1 FROM KS2_Options CA");
                        sb.AppendLine(" 								                    WHERE CA.KSCustomer_ID = A.KSCustomer_ID");
                        sb.AppendLine(" 		        							  AND CA.[Key] = 'KS2_RefundGoodsCanSorting'");
                        sb.AppendLine(" 		        							  AND (CA.[Data] = '1' OR CA.[Data] = 'TRUE'))))");
                        sb.AppendLine(" 						 )");
                        // In the merged case only goods whose EOrderGoodsID also appears in a
                        // merged source order with the given EOrderID are returned, so the result
                        // is limited to that one platform order.
                        sb.AppendLine(" 	      AND EXISTS(SELECT 1 FROM KS2_RetailOrder CB ");
                        sb.AppendLine(" 		                INNER JOIN KS2_RetailOrderGoods CA ON CA.RetailOrderID=CB.RetailOrderID ");
                        sb.AppendLine(" 		                     WHERE 1=1");
                        sb.AppendLine(" 								   AND CB.MergeRetailOrderID=@RetailOrderID");
                        sb.AppendLine(" 								   AND CB.EOrderID=@EOrderID");
                        sb.AppendLine("                                AND CA.EOrderGoodsID=B.EOrderGoodsID");
                        sb.AppendLine(" 								    ");
                        sb.AppendLine(" 		             )");
                        // When set, rows with either refund status are dropped even if they were
                        // sorted. The clause follows the closing parenthesis, so it narrows the
                        // whole WHERE.
                        if (IsAutoRemoveUnqualified)
                        {
                            sb.AppendLine(" AND  ISNULL(B.RefundStatus, '') <> 'SUCCESS' AND ISNULL(B.RefundStatus, '') <> 'WAIT_SELLER_AGREE' ");
                        }
                        sb.AppendLine(" END");
                        // For an order that is not a merge target, the same qualification rule
                        // applies without the EOrderID restriction, so @EOrderID is bound but not
                        // referenced in this branch.
                        sb.AppendLine("ELSE");
                        sb.AppendLine(" BEGIN");
                        sb.AppendLine(" 		SELECT DISTINCT B.EOrderGoodsID ");
                        sb.AppendLine(" 		FROM KS2_RetailOrder A");
                        sb.AppendLine(" 		INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID=B.RetailOrderID AND ISNULL(B.EOrderGoodsID,'')<>''");
                        sb.AppendLine(" 		WHERE 1=1");
                        sb.AppendLine(" 		  AND A.RetailOrderID=@RetailOrderID");
                        sb.AppendLine(" 		  AND (EXISTS(SELECT 1 FROM KS2_SortingTemp CA WHERE CA.RetailOrderID=A.RetailOrderID AND CA.KBAutoID=B.AutoID)");
                        sb.AppendLine(" 		   OR ( isnull(A.Customer_id,'')<>''");
                        sb.AppendLine(" 		           AND  ISNULL(B.RefundStatus, '') <> 'SUCCESS'");
                        sb.AppendLine(" 				   AND (ISNULL(B.RefundStatus, '') <> 'WAIT_SELLER_AGREE'");
                        sb.AppendLine(" 				            OR  EXISTS(SELECT 1 FROM KS2_Options CA");
                        sb.AppendLine(" 						                    WHERE CA.KSCustomer_ID = A.KSCustomer_ID");
                        sb.AppendLine(" 								  AND CA.[Key] = 'KS2_RefundGoodsCanSorting'");
                        sb.AppendLine(" 								  AND (CA.[Data] = '1' OR CA.[Data] = 'TRUE'))))");
                        sb.AppendLine(" 								  )");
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
                        DataTable dtResult = Tool.ExecuteQueryForLog(db, cmd, null).Tables[0];

                        // Puts a comma before every ID except the first. Two rows 101 and 102 give
                        // "101,102".
                        foreach (DataRow row in dtResult.Rows)
                        {
                            if (result.Length > 0)
                            {
                                result.Append(",");
                            }
                            result.Append(row["EOrderGoodsID"]);
                        }

                        return result.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                // Outside AppCenter the error and SQL text are logged and the exception rethrown.
                // Under AppCenter it is wrapped in SqlMsgException with the SQL instead, so the
                // caller always sees an exception.
                if (GlobalStaticVariable.LogIdentity != LogIdentityEnums.AppCenter)
                {
                    Log.Instance.SaveLog("KS2_RetailOrderDelivery.GetEOrderGoodsIDByRetailOrderID(string RetailOrderID, string EOrderID)", ex, sb.ToString());
                }
                else
                {
                    throw new SqlMsgException(ex, sb.ToString());
                }
                throw ex;
            }
        }

        /// <summary>
        /// 根据零售单ID和平台订单ID获得商品详细信息
        /// </summary>
        /// <param name="RetailOrderID">零售单ID</param>
        /// <param name="EOrderID">平台订单ID</param>
        /// <returns>缺失的商品信息</returns>
        public DataSet GetGoodsByRetailOrderIDAndEOrderID(string RetailOrderID, string EOrderID)
        {
            // Keeps rows with refunds in progress, since it passes false for
            // IsAutoRemoveUnqualified.
            return GetGoodsByRetailOrderIDAndEOrderID(RetailOrderID, EOrderID, false);
        }

        /// <summary>
        /// 根据零售单ID和平台订单ID获得商品详细信息
        /// </summary>
        /// <param name="RetailOrderID">零售单ID</param>
        /// <param name="EOrderID">平台订单ID</param>
        /// <returns>缺失的商品信息</returns>
        public DataSet GetGoodsByRetailOrderIDAndEOrderID(string RetailOrderID, string EOrderID,bool IsAutoRemoveUnqualified)
        {
            // Returns the qualifying goods rows, with brand, barcode, style number, quantity,
            // platform goods ID and SKU text, in a single table named KS2_WaitDeliveryGoods. Rows
            // are selected by the same rules as GetEOrderGoodsIDByRetailOrderID, but without its
            // DISTINCT.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.Length = 0;
                    /*查询出所有“零售单对应的平台订单的商品明细”*/
                        sb.AppendLine("IF EXISTS (SELECT 1 FROM KS2_RetailOrder EA WHERE EA.MergeRetailOrderID=@RetailOrderID)");
                        // Merged case: columns come straight from the order's goods rows. Rows are
                        // limited to goods that also appear in a merged source order carrying
                        // @EOrderID.
                        sb.AppendLine(" BEGIN");
                        sb.AppendLine(" 		SELECT B.BrandID,B.BrandName,B.BarCode,B.Kuanhao,B.Quantity,B.EOrderGoodsID,B.SkuPropertiesName");
                        sb.AppendLine(" 		FROM KS2_RetailOrder A");
                        sb.AppendLine(" 		INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID=B.RetailOrderID");
                        sb.AppendLine(" 		WHERE 1=1");
                        sb.AppendLine(" 		  AND A.RetailOrderID=@RetailOrderID");
                        sb.AppendLine(" 		  AND (EXISTS(SELECT 1 FROM KS2_SortingTemp CA WHERE CA.RetailOrderID=A.RetailOrderID AND CA.KBAutoID=B.AutoID)");
                        sb.AppendLine(" 		          OR ( isnull(A.Customer_id,'')<>''");
                        sb.AppendLine(" 		                  AND  ISNULL(B.RefundStatus, '') <> 'SUCCESS'");
                        sb.AppendLine(" 		        		   AND (ISNULL(B.RefundStatus, '') <> 'WAIT_SELLER_AGREE'");
                        sb.AppendLine(" 		        		            OR  EXISTS(SELECT 1 FROM KS2_Options CA");
                        sb.AppendLine(" 								                    WHERE CA.KSCustomer_ID = A.KSCustomer_ID");
                        sb.AppendLine(" 		        							  AND CA.[Key] = 'KS2_RefundGoodsCanSorting'");
                        sb.AppendLine(" 		        							  AND (CA.[Data] = '1' OR CA.[Data] = 'TRUE'))))");
                        sb.AppendLine(" 						 )");
                        sb.AppendLine(" 	      AND EXISTS(SELECT 1 FROM KS2_RetailOrder CB ");
                        sb.AppendLine(" 		                INNER JOIN KS2_RetailOrderGoods CA ON CA.RetailOrderID=CB.RetailOrderID ");
                        sb.AppendLine(" 		                     WHERE 1=1");
                        sb.AppendLine(" 								   AND CB.MergeRetailOrderID=@RetailOrderID");
                        sb.AppendLine(" 								   AND CB.EOrderID=@EOrderID");
                        sb.AppendLine("                                AND CA.EOrderGoodsID=B.EOrderGoodsID");
                        sb.AppendLine(" 								    ");
                        sb.AppendLine(" 		             )");
                        if (IsAutoRemoveUnqualified)
                        {
                            sb.AppendLine(" AND  ISNULL(B.RefundStatus, '') <> 'SUCCESS' AND ISNULL(B.RefundStatus, '') <> 'WAIT_SELLER_AGREE' ");
                        }
                        sb.AppendLine(" END");
                        sb.AppendLine("ELSE");
                        sb.AppendLine(" BEGIN");
                        // For an order that is not merged, each brand field prefers the value from
                        // the original order's matching goods row D and falls back to the current
                        // row B. For example, a D.BrandName of '' and a B.BrandName of 'X' give
                        // 'X'.
                        sb.AppendLine(" 		SELECT CASE WHEN ISNULL(D.BrandID,'')='' THEN B.BrandID ELSE D.BrandID END BrandID,B.BarCode,B.Quantity,B.EOrderGoodsID");
                        sb.AppendLine("         ,CASE WHEN ISNULL(D.BrandName,'')='' THEN B.BrandName ELSE D.BrandName END BrandName");
                        sb.AppendLine("         ,CASE WHEN ISNULL(D.Kuanhao,'')='' THEN B.Kuanhao ELSE D.Kuanhao END Kuanhao,B.SkuPropertiesName");
                        sb.AppendLine(" 		FROM KS2_RetailOrder A");
                        sb.AppendLine(" 		INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID=B.RetailOrderID");
                        // Joins the original order found by the database function
                        // GetOldRetailOrderIDBySplitRetailOrderID. D is matched on the same
                        // EOrderGoodsID; with no match D's columns are NULL and B's values are
                        // used.
                        sb.AppendLine("         LEFT JOIN KS2_RetailOrder C ON C.RetailOrderID= DBO.GetOldRetailOrderIDBySplitRetailOrderID(A.RetailOrderID)");
                        sb.AppendLine("         LEFT JOIN KS2_RetailOrderGoods D ON C.RetailOrderID=D.RetailOrderID AND B.EOrderGoodsID=D.EOrderGoodsID");
                        sb.AppendLine(" 		WHERE 1=1");
                        sb.AppendLine(" 		  AND A.RetailOrderID=@RetailOrderID");
                        sb.AppendLine(" 		  AND (EXISTS(SELECT 1 FROM KS2_SortingTemp CA WHERE CA.RetailOrderID=A.RetailOrderID AND CA.KBAutoID=B.AutoID)");
                        sb.AppendLine(" 		   OR ( isnull(A.Customer_id,'')<>''");
                        sb.AppendLine(" 		           AND  ISNULL(B.RefundStatus, '') <> 'SUCCESS'");
                        sb.AppendLine(" 				   AND (ISNULL(B.RefundStatus, '') <> 'WAIT_SELLER_AGREE'");
                        sb.AppendLine(" 				            OR  EXISTS(SELECT 1 FROM KS2_Options CA");
                        sb.AppendLine(" 						                    WHERE CA.KSCustomer_ID = A.KSCustomer_ID");
                        sb.AppendLine(" 								  AND CA.[Key] = 'KS2_RefundGoodsCanSorting'");
                        sb.AppendLine(" 								  AND (CA.[Data] = '1' OR CA.[Data] = 'TRUE'))))");
                        sb.AppendLine(" 								  )");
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
                        DataSet dsResult = Tool.ExecuteQueryForLog(db, cmd, null);
                        // Names the result table so that callers can look it up by name. Both
                        // branches return the same column names, though in a different order.
                        dsResult.Tables[0].TableName = "KS2_WaitDeliveryGoods";

                        return dsResult;
                    }
                }
            }
            catch (Exception ex)
            {
                // Same logging or wrapping rule as the goods-ID query. Only the non-AppCenter path
                // logs here.
                if (GlobalStaticVariable.LogIdentity != LogIdentityEnums.AppCenter)
                {
                    Log.Instance.SaveLog("KS2_RetailOrderDelivery.GetGoodsByRetailOrderIDAndEOrderID", ex, sb.ToString());
                }
                else
                {
                    throw new SqlMsgException(ex, sb.ToString());
                }
                throw ex;
            }
        }
        #endregion 订单发货

        #region 京东声波打单发货
        /// <summary>
        /// 获取京东声波打单发货上传的相关信息
        /// </summary>
        /// <param name="DeliveryID">发货单</param>
        /// <returns>京东声波打单发货上传的相关信息</returns>
        public DataSet GetDeliveryForJDUpload(string DeliveryID)
        {
            // Builds a DataSet with two tables. "Delivery" holds the header fields for the JD
            // upload, and "DeliveryDetail" holds per-JD-goods quantities. All steps run on one
            // open connection, so the temporary tables created along the way stay visible to the
            // later steps.
            DataSet ds = new DataSet();

            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                try
                {
                    #region 获取发货主信息
                    sb.Length = 0;
                    // Aliases match the field names the upload uses. deptNo and supplierNo are
                    // returned as empty strings.
                    sb.AppendLine("SELECT A.DeliveryID AS spPoOrderNo");
                    sb.AppendLine("    , B.WarehouseNo AS whNo");
                    sb.AppendLine("    , '' AS deptNo--事业部编号");
                    sb.AppendLine("    , '' AS supplierNo--供应商编号");
                    sb.AppendLine(" FROM Delivery A");
                    sb.AppendLine(" INNER JOIN KS2_JDWarehouse B ON A.ToWarehouse_No = B.IsvWarehouseNo");
                    sb.AppendLine(" WHERE A.DeliveryID = @DeliveryID");
                    // Only posted deliveries of type 3 that have no JD delivery number yet are
                    // returned, and only when the destination warehouse maps to a JD warehouse.
                    // Otherwise the Delivery table has zero rows.
                    sb.AppendLine(" AND A.Type = 3--仓库调出");
                    sb.AppendLine(" AND A.Posted = 1--已审核");
                    sb.AppendLine(" AND ISNULL(A.JDDeliveryNo,'') = ''");
                    using (DbCommand cmdDelivery = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmdDelivery.Connection = conn;
                        db.AddInParameter(cmdDelivery, "DeliveryID", DbType.AnsiString, DeliveryID);
                        DataSet dsDelivery = db.ExecuteDataSet(cmdDelivery);
                        // The table is copied because a DataTable that already belongs to
                        // dsDelivery cannot be added to another DataSet.
                        ds.Tables.Add(dsDelivery.Tables[0].Copy());
                        ds.Tables[0].TableName = "Delivery";
                    }
                    #endregion
                    #region 获取发货商品明细
                    // SELECT INTO creates a new temporary table holding each detail row's goods
                    // number, color, length and the sixteen size columns S1 to S16.
                    string tmpTableName = DatabaseService.NewTempTableName();
                    sb.Length = 0;
                    sb.AppendLine("SELECT B.Goods_No");
                    sb.AppendLine("    , A.ColorID");
                    sb.AppendLine("    , A.Long");
                    sb.AppendLine("    , A.S1");
                    sb.AppendLine("    , A.S2");
                    sb.AppendLine("    , A.S3");
                    sb.AppendLine("    , A.S4");
                    sb.AppendLine("    , A.S5");
                    sb.AppendLine("    , A.S6");
                    sb.AppendLine("    , A.S7");
                    sb.AppendLine("    , A.S8");
                    sb.AppendLine("    , A.S9");
                    sb.AppendLine("    , A.S10");
                    sb.AppendLine("    , A.S11");
                    sb.AppendLine("    , A.S12");
                    sb.AppendLine("    , A.S13");
                    sb.AppendLine("    , A.S14");
                    sb.AppendLine("    , A.S15");
                    sb.AppendLine("    , A.S16");
                    sb.AppendLine(" INTO [" + tmpTableName + "]");
                    sb.AppendLine(" FROM DeliveryDetail A");
                    sb.AppendLine(" INNER JOIN DeliveryGoods B ON A.DeliveryGoodsID = B.DeliveryGoodsID ");
                    sb.AppendLine(" WHERE b.DeliveryID = @DeliveryID");
                    using (DbCommand cmdSizeData = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmdSizeData.Connection = conn;
                        db.AddInParameter(cmdSizeData, "DeliveryID", DbType.AnsiString, DeliveryID);
                        Tool.ExecuteNonQueryForLog(cmdSizeData);
                    }
                    string tmpSizeTableName = DatabaseService.NewTempTableName();
                    // The stored procedure reads the row table and writes the column table named
                    // by tmpSizeTableName. The next query reads Goods_No, ColorID, Long, Size and
                    // Quantity from that output.
                    using (DbCommand cmdZX = db.GetStoredProcCommand("p_GetColDataFromSize"))
                    {
                        cmdZX.Connection = conn;
                        db.AddInParameter(cmdZX, "RowTable", DbType.AnsiString, tmpTableName);
                        db.AddInParameter(cmdZX, "ColTable", DbType.AnsiString, tmpSizeTableName);
                        db.AddInParameter(cmdZX, "IsDelNull", DbType.Boolean, true);
                        Tool.ExecuteNonQueryForLog(cmdZX);
                    }
                   
                    sb.Length = 0;
                    // Maps each goods, color, length and size to a JD goods number through
                    // KS2_JDGoods and sums the quantities per JD goods number. goodsStatus is
                    // always 1.
                    sb.AppendLine("SELECT ISNULL(B.GoodsNo, '') AS goodsNo");
                    sb.AppendLine("    , SUM(A.Quantity) AS numApplication");
                    sb.AppendLine("    , 1 AS goodsStatus");
                    sb.AppendLine(" FROM [" + tmpSizeTableName + "] A");
                    sb.AppendLine(" LEFT JOIN KS2_JDGoods B ON A.Goods_No = B.SpGoodsNo");
                    sb.AppendLine("                    AND A.ColorID = B.ColorID");
                    sb.AppendLine("                    AND A.Long = B.Long");
                    sb.AppendLine("                    AND A.Size = B.Size");
                    // Unmatched sizes all become goodsNo ''. Two unmapped sizes with quantities 3
                    // and 2 therefore collapse into one row: '' with numApplication 5.
                    sb.AppendLine(" GROUP BY ISNULL(B.GoodsNo, '')");


                    using (DbCommand cmdDetail = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmdDetail.Connection = conn;
                        db.AddInParameter(cmdDetail, "DeliveryID", DbType.AnsiString, DeliveryID);
                        DataSet dsDetail = db.ExecuteDataSet(cmdDetail);
                        ds.Tables.Add(dsDetail.Tables[0].Copy());
                        ds.Tables[1].TableName = "DeliveryDetail";
                    }
                    #endregion
                    return ds;
                }
                catch (Exception ex)
                {
                    // Logs the last SQL built, which identifies the step that failed, then
                    // rethrows.
                    Log.Instance.SaveLog("KS2_RetailOrderDelivery(GetDeliveryForJDUpload)", ex, sb.ToString());
                    throw ex;
                }
            }
        }
        /// <summary>
        /// 保存京东物流单号
        /// </summary>
        /// <param name="DeliveryID">发货单</param>
        /// <param name="JDDeliveryNo">京东物流单号</param>
        public int SaveJDDeliveryNo(string DeliveryID, string JDDeliveryNo)
        {
            // Writes the JD delivery number onto the delivery inside a transaction and returns the
            // affected row count, 1 on success.
            int Result = 0;
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction trans = conn.BeginTransaction();
                try
                {
                    sb.Length = 0;
                    sb.AppendLine("UPDATE Delivery");
                    sb.AppendLine(" SET JDDeliveryNo = @JDDeliveryNo");
                    sb.AppendLine(" WHERE DeliveryID = @DeliveryID");
                    // Only an empty JDDeliveryNo is filled. A delivery that already has one, or an
                    // unknown DeliveryID, updates zero rows.
                    sb.AppendLine(" AND ISNULL(JDDeliveryNo, '') = ''");
                    using (DbCommand cmdDelivery = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmdDelivery.Connection = conn;
                        cmdDelivery.Transaction = trans;
                        db.AddInParameter(cmdDelivery, "DeliveryID", DbType.AnsiString, DeliveryID);
                        db.AddInParameter(cmdDelivery, "JDDeliveryNo", DbType.AnsiString, JDDeliveryNo);
                        Result = Tool.ExecuteNonQueryForLog(cmdDelivery);
                    }

                    // Zero rows is treated as a failure. The exception goes to the catch block, so
                    // the transaction is never committed and the number is not saved.
                    if (Result == 0)
                    {
                        throw new Exception(string.Format("未找到DeliveryID = '{0}'的记录，JDDeliveryNo：{1}未保存。", DeliveryID, JDDeliveryNo));
                    }

                    trans.Commit();
                }
                catch (Exception ex)
                {
                    Log.Instance.SaveLog("KS2_RetailOrderDelivery(SaveJDDeliveryNo)", ex, string.Format("更新失败DeliveryID = '{0}'，JDDeliveryNo：{1}未保存。", DeliveryID, JDDeliveryNo) + sb.ToString());
                    throw ex;
                }
            }
            return Result;
        }
        #endregion
         #region  其他方法

         /// <summary>
         /// Returns in MAXID the largest existing value of ColumnName in TableName that starts with
         /// prev + Zone. For prefix "RO" and zone "01" with no match, it returns "RO01000000". The
         /// caller's connection and optional transaction are used, and the command is created and
         /// disposed here.
         /// </summary>
         public void GetMaxID(System.Data.Common.DbConnection conn, DbCommand cmd, Microsoft.Practices.EnterpriseLibrary.Data.Database db, DbTransaction trans, string Zone, string prev, out string MAXID, string TableName, string ColumnName)
        {
            try
            {
                sb.Length = 0;
                // Table and column names cannot be parameters, so they are bracket-quoted with any
                // ']' doubled. The prefix is passed as a LIKE parameter.
                sb.AppendLine("SELECT MAX([" + ColumnName.Replace("]", "]]") + "]) FROM [" + TableName.Replace("]", "]]") + "] WHERE [" + ColumnName.Replace("]", "]]") + "] LIKE @Prefix");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    // The command must be enlisted in the connection's active transaction, because
                    // SqlClient refuses to run a command on a connection that has an uncommitted
                    // transaction unless the command joins it.
                    if (trans != null) cmd.Transaction = trans;
                    db.AddInParameter(cmd, "Prefix", DbType.AnsiString, prev + Zone + "%");
                    Object maxID = cmd.ExecuteScalar();
                    MAXID = "";
                    // MAX returns DBNull when nothing matches the prefix. That case falls back to
                    // the prefix followed by six zeros.
                    if (maxID != DBNull.Value && maxID != null)
                        MAXID = maxID.ToString();
                    else
                        MAXID = prev + Zone + "000000";
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_RetailOrderDelivery(GetMaxID)", ex, sb.ToString());
                throw ex;
            }
        }




        /// <summary>
        /// 获取原单据的详细单号
        /// </summary>
        public static string GetNewBillNo(DbConnection conn, Database db, string pre, string tableName, string fieldName, string customer_ID, int billIDCount)
        {
            // Calls pn_GetMaxBillIdByCustomerID with the prefix, table, field, customer and
            // billIDCount, and returns its MaxBillId output, which is up to 50 characters. The
            // caller must pass an already open connection, because the command is executed on it
            // directly.
            string Result = string.Empty;
            using (DbCommand cmd = db.GetStoredProcCommand("pn_GetMaxBillIdByCustomerID"))
            {
                cmd.Connection = conn;
                db.AddInParameter(cmd, "PreFix", DbType.AnsiString, pre);
                db.AddInParameter(cmd, "TableName", DbType.AnsiString, tableName);
                db.AddInParameter(cmd, "FieldName", DbType.AnsiString, fieldName);
                db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, customer_ID);
                db.AddOutParameter(cmd, "MaxBillId", DbType.AnsiString, 50);
                db.AddInParameter(cmd, "BillIDCount", DbType.Int32, billIDCount);
                cmd.ExecuteNonQuery();
                // The output parameter is read only after ExecuteNonQuery, since output values are
                // filled in when the call completes.
                Result = ConvertService.ConvertToString(db.GetParameterValue(cmd, "MaxBillId"));
            }
            return Result;
        }
        #region 得到一个预占单的SQL
        /// <summary>
        /// 得到一个预占单的SQL
        /// </summary>
        /// <param name="intSizeCount">尺码数</param>
        private string GetOccpuyUpdateSizeField(int intSizeCount, string preName, string subName)
        {
            // Builds a SET list of clamped differences per size. With a count of 2, a preName of
            // "A." and a subName of "B.", it produces "S1 = CASE WHEN ISNULL(A.S1,0) -
            // ISNULL(B.S1,0) <0 THEN 0 ELSE ISNULL(A.S1,0) - ISNULL(B.S1,0) END,S2 = ...".
            StringBuilder sb = new StringBuilder();
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.AppendFormat("S{0} = CASE WHEN ISNULL({1}S{0},0) - ISNULL({2}S{0},0) <0 THEN 0 ELSE ISNULL({1}S{0},0) - ISNULL({2}S{0},0) END,", i, preName, subName);
            }
            // Drops the trailing comma. intSizeCount must be at least 1, otherwise the builder is
            // empty and Remove throws ArgumentOutOfRangeException.
            sb.Remove(sb.Length - 1, 1);
            return sb.ToString();
        }
        #endregion 得到一个预占单的SQL 

        #region 发货状态上传成功或失败日志
        /// <summary>
        /// 插入订单发货状态上传成功或失败日志
        /// </summary>
        /// <param name="eOrderID">平台订单ID</param>
        /// <param name="isSucceed">成功failed为false</param>
        /// <param name="request">请求参数</param>
        /// <param name="response">返回结果</param>
        /// <returns>状态</returns>
        public int InsertOrderStatusUploadLog(string eOrderID, bool isSucceed, string request, string response)
        {
            // Inserts one row into KS2_OrderStatusUploadLog with the platform order ID, the
            // success flag, and the raw request and response texts, then returns the affected row
            // count.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.Length = 0;
                    sb.AppendLine("INSERT INTO KS2_OrderStatusUploadLog (EOrderID");
                    sb.AppendLine("                                     , IsSucceed");
                    sb.AppendLine("                                     , Request");
                    sb.AppendLine("                                     , Response");
                    sb.AppendLine("                                    )");
                    sb.AppendLine("VALUES (@EOrderID");
                    sb.AppendLine("     , @IsSucceed");
                    sb.AppendLine("     , @Request");
                    sb.AppendLine("     , @Response");
                    sb.AppendLine("     )");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        db.AddInParameter(cmd, "EOrderID", DbType.AnsiString, eOrderID);
                        db.AddInParameter(cmd, "IsSucceed", DbType.Boolean, isSucceed);
                        db.AddInParameter(cmd, "Request", DbType.AnsiString, request);
                        db.AddInParameter(cmd, "Response", DbType.AnsiString, response);
                        cmd.Connection = conn;
                        return Tool.ExecuteNonQueryForLog(cmd);
                    }
                }
            }
            catch (Exception ex)
            {
                // Outside AppCenter a failed insert is only logged and the method returns 0. Under
                // AppCenter it throws SqlMsgException.
                if (GlobalStaticVariable.LogIdentity != LogIdentityEnums.AppCenter)
                {
                    Log.Instance.SaveLog("KS2_RetailOrderDelivery.InsertOrderStatusUploadLog", ex, sb.ToString());
                }
                else
                {
                    throw new SqlMsgException(ex, sb.ToString());
                }
                return 0;
            }
        }
        /// <summary>
        /// 异步插入订单发货状态上传成功或失败日志
        /// </summary>
        public void InsertOrderStatusUploadLogAsync(string eOrderID, bool isSucceed, string request, string response)
        {
            // Runs the insert on a thread-pool thread through the delegate's BeginInvoke and
            // returns at once. With no callback and no EndInvoke, the caller receives neither the
            // row count nor any exception.
            InsertOrderStatusUploadLogDelegate handler = new InsertOrderStatusUploadLogDelegate(InsertOrderStatusUploadLog);
            handler.BeginInvoke(eOrderID, isSucceed, request, response, null, null);
        }
        #endregion 发货状态上传成功或失败日志
        /// <summary>
        /// 反射实例化入口
        /// </summary>
        /// <param name="pluginString">命名空间</param>
        public bool CreatePluginInstance(string pluginString)
        {
            // Both fields are cleared first, so a failed load leaves no plugin from an earlier
            // call active.
            pluginType = null;
            pluginObject = null;

            // Type.GetType returns null when the name cannot be resolved. Types outside the
            // calling assembly and the core library need an assembly-qualified name.
            pluginType = Type.GetType(pluginString);

            if (pluginType != null)
            {
                // The type needs a public parameterless constructor; otherwise
                // Activator.CreateInstance throws instead of returning false.
                pluginObject = Activator.CreateInstance(pluginType);

                return pluginObject != null;
            }
            else
                return false;
        }

        /// <summary>
        /// 判断是否启用反射调用
        /// </summary>
        /// <param name="RetailOrderID">零售单号</param>
        /// <param name="ex">错误信息</param>
        public bool IsOverrideChangePickingOrders(string RetailOrderID, string ex)
        {
            try
            {
                // Returns false without a plugin, so the caller follows its normal picking-order
                // path.
                if (pluginObject == null)
                    return false;
                // Finds the plugin method by name. The plugin must expose exactly one public
                // method with this name that takes two string arguments; a missing method leaves
                // null, which fails on Invoke.
                MethodInfo method = pluginType.GetMethod("IsOverrideChangePickingOrders");
                // Convert.ToBoolean turns a null return into false.
                return Convert.ToBoolean(method.Invoke(pluginObject, new object[] { RetailOrderID, ex }));
            }
            catch (Exception ex1)
            {
                // Invoke wraps plugin errors in TargetInvocationException. Rethrowing a new
                // Exception carrying the inner message surfaces the plugin's own text, but not its
                // type or stack trace.
                if (ex1.InnerException != null)
                    throw new Exception(ex1.InnerException.Message);
                throw ex1;
            }
        }

        /// <summary>
        /// 调用可重写的换单逻辑
        /// </summary>
        /// <param name="RetailOrderID">零售单号</param>
        /// <param name="ex">错误信息</param>
        public string OverrideChangePickingOrders(string RetailOrderID, string ex)
        {
            try
            {

                // An empty string is returned without a plugin.
                if (pluginObject == null)
                {
                    return string.Empty;
                }

                MethodInfo method = pluginType.GetMethod("OverrideChangePickingOrders");

                // The plugin method must return a non-null value, because ToString is called on
                // the result.
                return method.Invoke(pluginObject, new object[] { RetailOrderID, ex }).ToString();
            }
            catch (Exception ex1)
            {
                if (ex1.InnerException != null)
                    throw new Exception(ex1.InnerException.Message);
                throw ex1;
            }
        }

        /// <summary>
        /// Asks the plugin whether it handles the step for the sorting IDs in dsSortingID. It
        /// returns false when no plugin is loaded, and errors are unwrapped the same way as in the
        /// picking-order hooks.
        /// </summary>
        public bool IsOverrideBuildShopTinAndCheckL(DataSet dsSortingID, string Operator, string ex)
        {
            try
            {
                if (pluginObject == null)
                    return false;
                MethodInfo method = pluginType.GetMethod("IsOverrideBuildShopTinAndCheckL");
                // The arguments are passed in the order dataset, operator, message text, so the
                // plugin method's signature must match that order.
                return Convert.ToBoolean(method.Invoke(pluginObject, new object[] { dsSortingID, Operator, ex }));
            }
            catch (Exception ex1)
            {
                if (ex1.InnerException != null)
                    throw new Exception(ex1.InnerException.Message);
                throw ex1;
            }
        }

        /// <summary>
        /// Runs the plugin's replacement for this step and returns its result as text, or an empty
        /// string when no plugin is loaded.
        /// </summary>
        public string OverrideBuildShopTinAndCheckL(DataSet dsSortingID, string Operator, string ex)
        {
            try
            {
                if (pluginObject == null)
                {
                    return string.Empty;
                }

                MethodInfo method = pluginType.GetMethod("OverrideBuildShopTinAndCheckL");

                // A null result from the plugin fails at ToString. The resulting error is rethrown
                // as is, since it has no inner exception.
                return method.Invoke(pluginObject, new object[] { dsSortingID, Operator, ex }).ToString();
            }
            catch (Exception ex1)
            {
                if (ex1.InnerException != null)
                    throw new Exception(ex1.InnerException.Message);
                throw ex1;
            }
        }

        #endregion
    }
}
