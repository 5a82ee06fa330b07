/*
 * Builds and runs SQL Server queries for shipping retail orders. They read the goods lines to
 * ship, optionally with extra print columns chosen by display name, and check whether picked lines
 * carry refund states that stop shipping. They also read carrier and address data for offline
 * delivery and write commission charge bills. GetPrintCustomAreaInfo turns a comma-separated list
 * of display names into a column fragment, which GetCentralDeliveryGoodsInfoByRetailOrderID
 * splices into its SELECT together with the joins it needs. Several methods reuse the class's sb
 * builder, so they clear it first, and its text is what gets logged on error.
 */
using System;
using System.Data;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Torvoza.Common.Dal;
using Torvoza.Kingshop.Dal.Picking;
using Torvoza.Kingshop.Dal.Interface;
using Torvoza.Kingshop.Dal.RetailOrderProcess;
using Torvoza.Kingshop.Commons;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Torvoza.Central;

namespace Torvoza.Kingshop.NewDal
{
	public partial class KS2_RetailOrderDelivery
	{
		#region GetDeliveryGoodsInfoByRetailOrderID 零售订单发货
		/// <summary>
		/// 零售订单发货
		/// </summary>
		/// <param name="RetailOrderID"></param>
		/// <param name="EOrderID"></param>
		/// <returns></returns>
		public DataSet GetCentralDeliveryGoodsInfoByRetailOrderID(string RetailOrderID, string EOrderID)
		{
			// Shortest overload: refund-state lines are kept and no custom print columns are
			// added.
			return GetCentralDeliveryGoodsInfoByRetailOrderID(RetailOrderID, EOrderID, false);
		}
		/// <summary>
		/// 零售订单发货
		/// </summary>
		/// <param name="RetailOrderID"></param>
		/// <param name="EOrderID"></param>
		/// <returns></returns>
		public DataSet GetCentralDeliveryGoodsInfoByRetailOrderID(string RetailOrderID, string EOrderID, bool IsAutoRemoveUnqualified)
		{
			// Adds no custom print columns; the empty fragment also stops the Goods, vGoodsColor
			// and KS2_Customer joins from being added below.
			return GetCentralDeliveryGoodsInfoByRetailOrderID(RetailOrderID, EOrderID, IsAutoRemoveUnqualified, string.Empty);
		}
		/// <summary>
		/// 零售订单发货
		/// </summary>
		/// <param name="RetailOrderID"></param>
		/// <param name="EOrderID"></param>
		/// <returns></returns>
		public DataSet GetCentralDeliveryGoodsInfoByRetailOrderID(string RetailOrderID, string EOrderID, bool IsAutoRemoveUnqualified, string sPrintCustomAreaInfoList)
		{
			// Runs one batch with two branches that return the same column set, so callers always
			// read a single table renamed GoodsInfo. A line is returned only if it is picked or
			// the order has a Customer_id. With IsAutoRemoveUnqualified set, lines with refund
			// status SUCCESS or WAIT_SELLER_AGREE are dropped. sPrintCustomAreaInfoList is pasted
			// into the SELECT list as is. It must be empty or begin with a comma, as
			// GetPrintCustomAreaInfo returns it.
			Database db = DatabaseService.NewDatabase();
			try
			{
				using (System.Data.Common.DbConnection Conn = db.CreateConnection())
				{
					Conn.Open();

					// sb belongs to the instance and may still hold text from an earlier call, so
					// it is emptied before the batch is built.
					sb.Clear();
                    //订单有合单的情况只检查主单的发货警告（EOrderID，EOrderGoodsID）
					sb.AppendLine("IF EXISTS (SELECT 1 FROM KS2_RetailOrder EA WHERE EA.MergeRetailOrderID=@RetailOrderID)");
					sb.AppendLine(" BEGIN");
					// This branch runs when other orders point to this one through
					// MergeRetailOrderID, meaning this order is the target of a merge.
					sb.AppendLine(" 		SELECT DISTINCT B.EOrderGoodsID,B.BarCode,B.Quantity,A.LogisticsID,B.SkuPropertiesName");
                    sb.AppendLine("                 ,B.WebBarcodeNum, B.WebGoodsNum, B.WebGoodsName");
                    sb.AppendLine("                 ,ISNULL(B.IsGiftGoods,0) IsGiftGoods");
                    // Custom columns follow IsGiftGoods directly. An empty fragment leaves the
                    // column list unchanged.
                    sb.AppendLine("                " + sPrintCustomAreaInfoList);
					sb.AppendLine(" 		FROM KS2_RetailOrder A");
					sb.AppendLine(" 		    INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID=B.RetailOrderID ");
                    // The custom expressions refer to the aliases g, VGC and kc, so these joins
                    // are added exactly when a fragment is present. LEFT JOIN keeps lines that
                    // have no goods, colour or customer row, with nulls in those columns.
                    if(!string.IsNullOrWhiteSpace(sPrintCustomAreaInfoList)){
                        sb.AppendLine("         LEFT JOIN Goods g ON b.Goods_No = g.Goods_No");
                        sb.AppendLine("         LEFT JOIN vGoodsColor VGC ON b.Goods_No = VGC.Goods_No AND b.ColorID = VGC.ColorID");
                        sb.AppendLine("         LEFT JOIN KS2_Customer kc ON a.KSCustomer_ID = kc.KSCustomer_ID");
                    }
					sb.AppendLine(" 		WHERE 1=1");
					sb.AppendLine(" 		  AND A.RetailOrderID=@RetailOrderID");
					// A line counts as picked when KS2_SortingTemp has a row for this order whose
					// KBAutoID is the line's AutoID. Orders with a non-empty Customer_id skip that
					// test and return all their lines.
					sb.AppendLine(" 		  AND (EXISTS(SELECT 1 FROM KS2_SortingTemp CA WHERE CA.RetailOrderID=A.RetailOrderID AND CA.KBAutoID=B.AutoID)");
					sb.AppendLine(" 		          OR  isnull(A.Customer_id,'')<>''");
					sb.AppendLine(" 					 )");
                    //有合并订单的，需要取前缀（前缀一致）
					sb.AppendLine(" 	    AND EXISTS(SELECT 1 FROM KS2_RetailOrder CB ");
					sb.AppendLine(" 		                INNER JOIN KS2_RetailOrderGoods CA ON CA.RetailOrderID=CB.RetailOrderID ");
					sb.AppendLine(" 		                     WHERE 1=1");
					// Keeps only lines whose EOrderGoodsID also appears on a merged source order
					// with the given online order ID. For example, if source order X with EOrderID
					// @EOrderID carries goods IDs 1 and 2, a line on this order with ID 3 is left
					// out.
					sb.AppendLine(" 							   AND CB.MergeRetailOrderID=@RetailOrderID");
					sb.AppendLine(" 							   AND CB.EOrderID=@EOrderID");
					// Wrapping both sides in ISNULL makes a null and an empty EOrderGoodsID match
					// each other, so lines without an online goods ID are still kept when a source
					// order has such a line.
					sb.AppendLine("                                AND ISNULL(CA.EOrderGoodsID,'')=ISNULL(B.EOrderGoodsID,'')");
					sb.AppendLine(" 							    ");
					sb.AppendLine(" 		             )");
					// The refund filter is appended inside each branch so that it applies
					// whichever branch runs.
					if (IsAutoRemoveUnqualified)
					{
						sb.AppendLine(" AND  ISNULL(B.RefundStatus, '') <> 'SUCCESS' AND ISNULL(B.RefundStatus, '') <> 'WAIT_SELLER_AGREE' ");
					}
					sb.AppendLine(" END");
					// Orders with no merged source orders take only the picked test, without any
					// EOrderID check.
					sb.AppendLine("ELSE");
					sb.AppendLine(" BEGIN");
					sb.AppendLine(" 		SELECT DISTINCT B.EOrderGoodsID,B.BarCode,B.Quantity,A.LogisticsID,B.SkuPropertiesName");
                    sb.AppendLine("                 ,B.WebBarcodeNum, B.WebGoodsNum, B.WebGoodsName");
                    sb.AppendLine("                 ,ISNULL(B.IsGiftGoods,0) IsGiftGoods");
                    sb.AppendLine("                " + sPrintCustomAreaInfoList);
					sb.AppendLine(" 		FROM KS2_RetailOrder A");
					sb.AppendLine(" 		    INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID=B.RetailOrderID ");
                    if(!string.IsNullOrWhiteSpace(sPrintCustomAreaInfoList)){
                        sb.AppendLine("         LEFT JOIN Goods g ON b.Goods_No = g.Goods_No");
                        sb.AppendLine("         LEFT JOIN vGoodsColor VGC ON b.Goods_No = VGC.Goods_No AND b.ColorID = VGC.ColorID");
                        sb.AppendLine("         LEFT JOIN KS2_Customer kc ON a.KSCustomer_ID = kc.KSCustomer_ID");
                    }
					sb.AppendLine(" 		WHERE 1=1");
					sb.AppendLine(" 		  AND A.RetailOrderID=@RetailOrderID");
					sb.AppendLine(" 		  AND (EXISTS(SELECT 1 FROM KS2_SortingTemp CA WHERE CA.RetailOrderID=A.RetailOrderID AND CA.KBAutoID=B.AutoID)");
					sb.AppendLine(" 		   OR isnull(A.Customer_id,'')<>''");
					sb.AppendLine(" 												  )");
					if (IsAutoRemoveUnqualified)
					{
						sb.AppendLine(" AND  ISNULL(B.RefundStatus, '') <> 'SUCCESS' AND ISNULL(B.RefundStatus, '') <> 'WAIT_SELLER_AGREE' ");
					}
					sb.AppendLine(" END");

					// Both parameters are always added. The ELSE branch never reads @EOrderID, so
					// its value matters only when the order is a merge target.
					using (DbCommand comm = db.GetSqlStringCommand(sb.ToString()))
					{
						comm.Connection = Conn;
						db.AddInParameter(comm, "RetailOrderID", DbType.AnsiString, RetailOrderID);
						db.AddInParameter(comm, "EOrderID", DbType.AnsiString, EOrderID);
						DataSet ds = Tool.ExecuteQueryForLog(db, comm, null);
						// The first table is renamed GoodsInfo so callers can find it by name; the
						// batch yields one result set whichever branch runs.
						ds.Tables[0].TableName = "GoodsInfo";
						return ds;
					}
				}
			}
			catch (Exception ex)
			{
				// On every path the exception leaves the method. In TryCatchThrow mode it is
				// wrapped in SqlMsgException with the SQL text; otherwise it is logged with that
				// text and then rethrown.
				if (GlobalStaticVariable.LogIdentity != LogIdentityEnums.TryCatchThrow)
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
        /// Turns comma-separated display names into ", expr alias, expr alias" for
        /// GetCentralDeliveryGoodsInfoByRetailOrderID. Each alias is the display name itself, so
        /// result columns carry those names. For example, "货号,颜色说明,X" becomes ", b.Goods_No 货品,
        /// VGC.Color 颜色说明", with X dropped. Blank or null input, or input with no known names,
        /// gives an empty string.
        /// </summary>
        public string GetPrintCustomAreaInfo(string sPrintCustomAreaName)
        {
            string sPrintCustomAreaInfoList = string.Empty;
            try
            {
                if (!string.IsNullOrWhiteSpace(sPrintCustomAreaName))
                {
                    // Keys are matched exactly with ordinal comparison. Names are not trimmed, so
                    // "颜色说明 " with a trailing space is not found. Expressions use the aliases a,
                    // b, g, VGC and kc that the caller's query defines.
                    Dictionary<string, string> dicPrintCustomArea = new Dictionary<string, string>(){
                                           {"零售订单号","a.RetailOrderID"}
                                        ,{"线上订单号","a.EOrderID"}
                                        ,{"卖家昵称","(CASE WHEN ISNULL(a.IsFx,0) = 0 THEN kc.SellerNo ELSE a.[FxSellerNick] END)"}
                                        ,{"买家备注","a.BuyerRemark"}
                                        ,{"卖家备注","a.SellerRemark"}
                                        ,{"货品","b.Goods_No"}
                                        ,{"货品名称","g.Goods_Name"}
                                        ,{"条形码","(SELECT TOP 1 barcode FROM BarCode bar WHERE bar.Barcode = b.Barcode)"}
                                        ,{"数量","ISNULL(b.Quantity,0)"}
                                        ,{"内长","b.Long"}
                                        ,{"颜色编号","b.ColorID"}
                                        ,{"颜色说明","VGC.Color"}
                                        ,{"尺码","b.Size"}
                                        ,{"年份","g.Year"}
                                        ,{"系列","g.Range"}
                                        ,{"季节","g.Season"}
                                        ,{"单位","g.Unit"}
                                        ,{"类别","g.Category"}
                                        ,{"品牌","g.Brand"}
                                        ,{"款型","g.Pattern"}
                                        ,{"面料","g.Material"}
                                        ,{"授权","g.Authorisation"}
                                        ,{"上货日期","g.NewOld"}
                                        ,{"性别","g.Sex"}
                                        ,{"尺码类别","g.Size_class"}
                                        ,{"录入日期","g.Input_Date"}
                                        ,{"吊牌价","g.UnitPrice"}
                                        ,{"面料1","g.Material1"}
                                        ,{"面料2","g.Material2"}
                                        ,{"面料3","g.Material3"}
                                        ,{"产地","g.ProducingArea"}
                                        ,{"执行标准","g.ExecuteStandard"}
                                        ,{"里料成分","g.InsideMaterial"}
                                        ,{"填充成分","g.FillMaterial"}
                                        ,{"折扣类别","g.Reserve1"}
                                        ,{"换货类别","g.Reserve2"}
                                        ,{"保留字段3","g.Reserve3"}
                                        ,{"保留字段4","g.Reserve4"}
                                        ,{"助记码","g.helpremember"}
                                        ,{"厂家编号","g.manufacturer"}
                                        ,{"供应商","g.supply_no"}
                                        ,{"货品备注","g.goodsremark"}
                                        ,{"进货价","g.wholesaleprice"}
                                        ,{"吊牌价2","g.dpprice2"}
                                        ,{"吊牌价3","g.dpprice3"}
                                        ,{"吊牌价4","g.dpprice4"}
                                        ,{"吊牌价5","g.dpprice5"}
                                        ,{"吊牌价6","g.dpprice6"}
                                        ,{"吊牌价7","g.dpprice7"}
                                        ,{"吊牌价8","g.dpprice8"}
                                        ,{"吊牌价9","g.dpprice9"}
                                        ,{"吊牌价10","g.dpprice10"}
                                        ,{"吊牌价11","g.dpprice11"}
                                        ,{"吊牌价12","g.dpprice12"}
                                        ,{"自定义字段2","g.Definition2"}
                                        ,{"自定义字段3","g.Definition3"}
                                        ,{"自定义字段4","g.Definition4"}
                                        ,{"自定义字段5","g.Definition5"}
                                        ,{"自定义字段6","g.Definition6"}
                                        ,{"自定义字段7","g.Definition7"}
                                        ,{"自定义字段8","g.Definition8"}
                                        ,{"二级类别","g.Category2"}
                                        ,{"货期","g.GoodsDate"}
                                        ,{"设计师","g.Designer"}
                                        ,{"安全类别","g.SafeCategory"}
                                        ,{"吊牌成份","g.DpPart"}
                                        ,{"号型","g.SizeTypeID"}
                                    };
                    string[] arrPrintCustomArea = null;
                    // "货号" is rewritten to "货品" before lookup, so both names select b.Goods_No,
                    // and the column alias becomes 货品.
                    sPrintCustomAreaName = sPrintCustomAreaName.Replace("货号", "货品");
                    // Splitting keeps empty pieces and repeats. Empty pieces match no key and are
                    // skipped; a name given twice adds its column twice.
                    arrPrintCustomArea = sPrintCustomAreaName.Split(',');
                    List<string> lstPrintCustomAreaField = new List<string>();
                    if (arrPrintCustomArea != null && arrPrintCustomArea.Length > 0)
                    {
                        foreach(string sPrintCustomAreaItem in arrPrintCustomArea){
                            if (dicPrintCustomArea.ContainsKey(sPrintCustomAreaItem))
                                lstPrintCustomAreaField.Add(dicPrintCustomArea[sPrintCustomAreaItem] + " " + sPrintCustomAreaItem);   // 格式: 字段 别名
                        }
                        if (lstPrintCustomAreaField.Count > 0)
                        {
                            // The leading comma lets the fragment be appended straight after the
                            // caller's fixed column list.
                            sPrintCustomAreaInfoList = ", " + string.Join(", ", lstPrintCustomAreaField.Where(s => !string.IsNullOrWhiteSpace(s)));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (GlobalStaticVariable.LogIdentity != LogIdentityEnums.TryCatchThrow)
                    Log.Instance.SaveLog("KS2_RetailOrderDelivery.GetPrintCustomAreaInfo(string sPrintCustomAreaName)", ex, sb.ToString());
                else
                    throw new SqlMsgException(ex, sb.ToString());
                throw ex;
            }
            return sPrintCustomAreaInfoList;
        }
        #endregion

        #region 检查线下退货未完成退款的订单
        /// <summary>
        /// 检查线下退货未完成退款的订单，检查不通过则不允许发货(单张订单的仓库收发货使用)
        /// </summary>
        /// <param name="strRetailOrderID"></param>
        /// <returns></returns>
        public bool CheckOfflineRefunseStatus(string strRetailOrderID, string sortingId = "", DataTable sortingGoods = null)
        {
            // Returns true when the order has at least one goods line that is picked (or the order
            // has a Customer_id) and whose refund status is SUCCESS, or WAIT_SELLER_AGREE without
            // the customer's KS2_RefundGoodsCanSorting option set to TRUE or 1. sortingId and
            // sortingGoods each narrow the lines checked to certain barcodes. When both are given,
            // a line must pass both filters.
            StringBuilder sbsql = new StringBuilder();
            Database db = DatabaseService.NewDatabase();

            try
            {
                using (System.Data.Common.DbConnection Conn = db.CreateConnection())
                {
                    Conn.Open();
                    string tmpSortingSizeCols = DatabaseService.NewTempTableName();
                    string tmpSortingSizeRows = DatabaseService.NewTempTableName();
                    string tmpSortingBarCode = DatabaseService.NewTempTableName();
                    // With a sorting ID, the check is narrowed to barcodes in that sorting.
                    // Sorting detail rows go into tmpSortingSizeCols. p_GetColDataFromSize turns their size
                    // columns into rows in tmpSortingSizeRows, dropping nulls. They are then matched to
                    // BarCode into tmpSortingBarCode. Each step reads the previous temp table, so the order
                    // is fixed.
                    if (!string.IsNullOrWhiteSpace(sortingId))
                    {
                        sbsql.Clear();
                        // One row per sorting detail, with the size columns listed by
                        // Commons.GetListSizeString, selected into the first temp table.
                        sbsql.AppendLine("select sg.SortingID,sg.Goods_No,sd.ColorID,sd.Long ," + Torvoza.Common.Dal.Commons.GetListSizeString(0, "", true, false));
                        sbsql.AppendLine(" into " + tmpSortingSizeCols);
                        sbsql.AppendLine(" from SortingGoods sg INNER JOIN ");
                        sbsql.AppendLine("SortingDetail sd on sg.SortingGoodsID=sd.SortingGoodsID ");
                        sbsql.AppendLine("WHERE SortingId=@SortingId");
                        using (DbCommand comm = db.GetSqlStringCommand(sbsql.ToString()))
                        {
                            comm.Connection = Conn;
                            db.AddInParameter(comm, "SortingId", DbType.AnsiString, sortingId);
                            comm.ExecuteNonQuery();
                        }
                        using (DbCommand comm = db.GetStoredProcCommand("p_GetColDataFromSize"))
                        {
                            comm.Connection = Conn;
                            db.AddInParameter(comm, "RowTable", DbType.AnsiString, tmpSortingSizeCols);
                            db.AddInParameter(comm, "ColTable", DbType.AnsiString, tmpSortingSizeRows);
                            // Asks the procedure to leave out size cells that are null, so only
                            // sizes actually present in the sorting become rows.
                            db.AddInParameter(comm, "IsDelNull", DbType.Boolean, 1);
                            comm.ExecuteNonQuery();
                        }

                        sbsql.Clear();
                        sbsql.AppendLine("SELECT BarCode into " + tmpSortingBarCode + "  FROM " + tmpSortingSizeRows + " a");
                        // A size row with no matching BarCode on goods, colour, length and size
                        // yields no barcode and so widens nothing.
                        sbsql.AppendLine("INNER JOIN BarCode b on a.Goods_no=b.Goods_no and a.ColorID=b.ColorID and a.Long=b.Long and a.Size=b.Size");
                        using (DbCommand comm = db.GetSqlStringCommand(sbsql.ToString()))
                        {
                            comm.Connection = Conn;
                            comm.ExecuteNonQuery();
                        }


                    }

                    string tmpSortingGoods = "";
                    // A null or empty table adds no filter. A filled table is uploaded as a temp
                    // table and must carry Goods_no, ColorID, Long and Size, which are joined to
                    // BarCode below.
                    if (sortingGoods != null && sortingGoods.Rows.Count > 0)
                    {
                        tmpSortingGoods = DatabaseService.DataTableToSqlTmpTable(db, Conn, sortingGoods);
                    }

                    sbsql.Clear();
                    sbsql.AppendLine("SELECT A.RetailOrderID");
                    sbsql.AppendLine("FROM KS2_RetailOrder A");
                    sbsql.AppendLine("WHERE 1=1");
                    sbsql.AppendLine("AND A.RetailOrderID=@RetailOrderID");
                    sbsql.AppendLine("AND EXISTS(");
                    sbsql.AppendLine("SELECT 1 FROM KS2_RetailOrderGoods CA ");
                    sbsql.AppendLine("        WHERE A.RetailOrderID=CA.RetailOrderID ");
                    // Uses the barcode table built above; it exists only when sortingId was given,
                    // which is the same condition tested here.
                    if (!string.IsNullOrWhiteSpace(sortingId))
                    {
                        sbsql.AppendLine("AND EXISTS(SELECT 1 FROM " + tmpSortingBarCode + " T1 where T1.BarCode=CA.BarCode)");
                    }
                    if (!string.IsNullOrEmpty(tmpSortingGoods))
                    {
                        sbsql.AppendLine("AND EXISTS(SELECT 1 FROM " + tmpSortingGoods + " T2 ");
                        sbsql.AppendLine(" INNER JOIN BarCode b on T2.Goods_no=b.Goods_no and T2.ColorID=b.ColorID and T2.Long=b.Long and T2.Size=b.Size");
                        sbsql.AppendLine("where b.BarCode=CA.BarCode)");
                    }
                    // Same picked test as the delivery query: a KS2_SortingTemp row for this line,
                    // or a non-empty Customer_id on the order.
                    sbsql.AppendLine("       AND ((EXISTS(SELECT 1 FROM KS2_SortingTemp KT WHERE KT.RetailOrderID=A.RetailOrderID AND KT.KBAutoID=CA.AutoID)");
                    sbsql.AppendLine("              OR ISNULL(A.Customer_id,'')<>'')      ");
                    // WAIT_SELLER_AGREE counts only when the customer has not enabled
                    // KS2_RefundGoodsCanSorting with the value TRUE or 1; SUCCESS counts
                    // regardless of that option.
                    sbsql.AppendLine("		  AND ((ISNULL(CA.RefundStatus,'') ='WAIT_SELLER_AGREE'");
                    sbsql.AppendLine("		  AND NOT EXISTS(SELECT 1 FROM KS2_Options KO WHERE KO.KSCustomer_ID=A.KSCustomer_ID AND KO.[Key]='KS2_RefundGoodsCanSorting' AND (KO.[Data]='TRUE' OR KO.[Data]='1')))");
                    sbsql.AppendLine("		   OR ISNULL(CA.RefundStatus,'') ='SUCCESS'))");
                    sbsql.AppendLine("		  )");

                    using (DbCommand comm = db.GetSqlStringCommand(sbsql.ToString()))
                    {
                        comm.Connection = Conn;
                        db.AddInParameter(comm, "RetailOrderID", DbType.AnsiString, strRetailOrderID);
                        DataTable dt = db.ExecuteDataSet(comm).Tables[0];
                        // Any matching row is enough; the query returns at most this one order ID.
                        if (dt.Rows.Count > 0)
                        {
                            return true;
                        }
                    }


                }
                // Reached when no line matches, including when the order ID does not exist.
                return false;
            }
            catch (Exception ex)
            {
                // The exception is logged with the last SQL text built and then rethrown; this
                // overload has no TryCatchThrow switch.
                Torvoza.Common.Dal.Log.Instance.SaveLog("KS2_RetailOrderDelivery(CheckOfflineRefunseStatus)", ex, sbsql.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 检查线下退货未完成退款的订单，检查不通过则不允许发货
        /// </summary>
        /// <param name="dsRetailOrderID"></param>
        /// <returns></returns>
        public ResultDataSet CheckOfflineRefunseStatus(DataSet dsRetailOrderID)
        {
            // Batch form of the refund check. It takes the order IDs from the first table of
            // dsRetailOrderID, which must have a RetailOrderID column, and returns in Result one
            // row per order that fails the check. An empty table means none failed. It has no
            // sorting filters.
            StringBuilder sbsql = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            ResultDataSet rst = new ResultDataSet();
            try
            {
                using (System.Data.Common.DbConnection Conn = db.CreateConnection())
                {
                    Conn.Open();
                    // The order list is uploaded once and joined by name in the query below.
                    string vTmpTable = DatabaseService.DataTableToSqlTmpTable(db, Conn, dsRetailOrderID.Tables[0]);
                    sbsql.Clear();
                    sbsql.AppendLine("SELECT A.RetailOrderID");
                    sbsql.AppendLine("FROM KS2_RetailOrder A");
                    sbsql.AppendLine("WHERE 1=1");
                    // Selecting from KS2_RetailOrder with EXISTS returns each order at most once,
                    // even if its ID is repeated in the input or several lines match.
                    sbsql.AppendLine("AND EXISTS(SELECT 1 FROM [" + vTmpTable + "] tr WHERE tr.RetailOrderID=A.RetailOrderID)");
                    sbsql.AppendLine("AND EXISTS(");
                    sbsql.AppendLine("SELECT 1 FROM KS2_RetailOrderGoods CA ");
                    sbsql.AppendLine("        WHERE A.RetailOrderID=CA.RetailOrderID ");
                    // Same line conditions as the single-order overload: picked or Customer_id,
                    // and SUCCESS or WAIT_SELLER_AGREE without the KS2_RefundGoodsCanSorting
                    // option.
                    sbsql.AppendLine("       AND ((EXISTS(SELECT 1 FROM KS2_SortingTemp KT WHERE KT.RetailOrderID=A.RetailOrderID AND KT.KBAutoID=CA.AutoID)");
                    sbsql.AppendLine("              OR ISNULL(A.Customer_id,'')<>'')      ");
                    sbsql.AppendLine("		  AND ((ISNULL(CA.RefundStatus,'') ='WAIT_SELLER_AGREE'");
                    sbsql.AppendLine("		  AND NOT EXISTS(SELECT 1 FROM KS2_Options KO WHERE KO.KSCustomer_ID=A.KSCustomer_ID AND KO.[Key]='KS2_RefundGoodsCanSorting' AND (KO.[Data]='TRUE' OR KO.[Data]='1')))");
                    sbsql.AppendLine("		   OR ISNULL(CA.RefundStatus,'') ='SUCCESS'))");
                    sbsql.AppendLine("		  )");
                    using (DbCommand comm = db.GetSqlStringCommand(sbsql.ToString()))
                    {
                        comm.Connection = Conn;
                        DataSet ds = db.ExecuteDataSet(comm);
                        // The whole DataSet is passed back; its first table lists the failing
                        // order IDs.
                        rst.Result = ds;
                    }


                }
                return rst;
            }
            catch (Exception ex)
            {
                Torvoza.Common.Dal.Log.Instance.SaveLog("KS2_RetailOrderDelivery(CheckOfflineRefunseStatus)", ex, sbsql.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 查询线下发货物流单信息
        /// </summary>
        /// <param name="retailOrderID"></param>
        /// <returns></returns>
        public DataTable GetDeliveryInfoByRetailOrderID(string retailOrderID)
        {
            // Returns null, not an empty table, when nothing matches. The order needs a
            // KS2_Customer row, a KS2_Logistics row and a KS2_LogisticsAdd row for its own
            // PlatformID; otherwise the inner joins drop it.
            StringBuilder sbsql = new StringBuilder();
            sbsql.Length = 0;
            // The column named LogisticsID is the carrier's PlatformCode for the order's platform,
            // not the internal LogisticsID. Package defaults to 1 when null.
            sbsql.AppendLine("SELECT a.RetailOrderID,a.KSCustomer_ID,a.EOrderID,C.PlatformCode AS LogisticsID,a.ExpressNo,ISNULL(a.Package,1) Package");
            sbsql.AppendLine("      ,kc.SendPerson,kc.SendPhone,kc.SendMobile,kc.SendAddress");
            sbsql.AppendLine("      ,a.ReceiverName,a.ReceiverAddress,a.ReceiverMobile,a.ReceiverPhone");
            sbsql.AppendLine("      ,a.Heavy,B.LogisticsName,B.Phone ");
            sbsql.AppendLine("      ,a.oaid ");
            sbsql.AppendLine("FROM KS2_RetailOrder a");
            sbsql.AppendLine("INNER JOIN KS2_Customer kc ON a.KSCustomer_ID=kc.KSCustomer_ID");
            sbsql.AppendLine("INNER JOIN KS2_Logistics B ON A.LogisticsID=B.LogisticsID");
            sbsql.AppendLine("INNER JOIN KS2_LogisticsAdd C ON C.LogisticsID=B.LogisticsID AND C.PlatformID=a.PlatformID");
            sbsql.AppendLine(" WHERE A.RetailOrderID=@RetailOrderID ");
            // Orders on PlatformID 8 are always left out and give null.
            sbsql.AppendLine("AND a.PlatformID<>8 ");

            Database db = DatabaseService.NewDatabase();
            DbCommand comm = db.GetSqlStringCommand(sbsql.ToString());
            db.AddInParameter(comm, "RetailOrderID", DbType.AnsiString, retailOrderID);
            DataSet ds = db.ExecuteDataSet(comm);
            DataTable dt = ds.Tables[0];
            // Callers must check for null before reading the row.
            if (dt.Rows.Count == 0)
                return null;
            else
                return dt;
        }

        /// <summary>
        /// 零售订单发货更新订单发货状态
        /// </summary>
        /// <param name="RetailOrderID"></param>
        /// <param name="EOrderID"></param>
        /// <returns></returns>
        public DataSet GetDeliveryGoodsInfoForOnlineStatus(string RetailOrderID, string EOrderID)
        {
            // Same merge and picked logic as GetCentralDeliveryGoodsInfoByRetailOrderID but with
            // fewer columns and no refund or custom-column options. Lines with a null or empty
            // EOrderGoodsID are dropped in both branches. The single result table is renamed
            // GoodsInfo.
            Database db = DatabaseService.NewDatabase();
            try
            {
                using (System.Data.Common.DbConnection Conn = db.CreateConnection())
                {
                    Conn.Open();

                    sb.Clear();
                    //订单有合单的情况只检查主单的发货警告（EOrderID，EOrderGoodsID）
                    sb.AppendLine("IF EXISTS (SELECT 1 FROM KS2_RetailOrder EA WHERE EA.MergeRetailOrderID=@RetailOrderID)");
                    sb.AppendLine(" BEGIN");
                    sb.AppendLine(" 		SELECT DISTINCT B.EOrderGoodsID,B.BarCode,B.Quantity,A.LogisticsID ");
                    sb.AppendLine(" 		FROM KS2_RetailOrder A");
                    // The join condition, not the WHERE clause, removes lines with no online goods
                    // ID.
                    sb.AppendLine(" 		INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID=B.RetailOrderID AND ISNULL(B.EOrderGoodsID,'')<>''");
                    sb.AppendLine(" 		WHERE 1=1");
                    sb.AppendLine(" 		  AND A.RetailOrderID=@RetailOrderID");
                    sb.AppendLine(" 		  AND (EXISTS(SELECT 1 FROM KS2_SortingTemp CA WHERE CA.RetailOrderID=A.RetailOrderID AND CA.KBAutoID=B.AutoID)");
                    sb.AppendLine(" 		          OR ( isnull(A.Customer_id,'')<>'')");
                    sb.AppendLine(" 			   )");
                    //有合并订单的，需要取前缀（前缀一致）
                    sb.AppendLine(" 	    AND EXISTS(SELECT 1 FROM KS2_RetailOrder CB ");
                    sb.AppendLine(" 		                INNER JOIN KS2_RetailOrderGoods CA ON CA.RetailOrderID=CB.RetailOrderID ");
                    sb.AppendLine(" 		                     WHERE 1=1");
                    sb.AppendLine(" 							   AND CB.MergeRetailOrderID=@RetailOrderID");
                    sb.AppendLine(" 							   AND CB.EOrderID=@EOrderID");
                    // A plain equality is enough here, since lines with an empty goods ID are
                    // already excluded by the join.
                    sb.AppendLine("                                AND CA.EOrderGoodsID=B.EOrderGoodsID");
                    sb.AppendLine(" 							    ");
                    sb.AppendLine(" 		             )");
                    sb.AppendLine(" END");
                    // Orders that are not merge targets skip the EOrderID check, as in the other
                    // delivery query.
                    sb.AppendLine("ELSE");
                    sb.AppendLine(" BEGIN");
                    sb.AppendLine(" 		SELECT DISTINCT B.EOrderGoodsID,B.BarCode,B.Quantity,A.LogisticsID ");
                    sb.AppendLine(" 		FROM KS2_RetailOrder A");
                    sb.AppendLine(" 		INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID=B.RetailOrderID AND ISNULL(B.EOrderGoodsID,'')<>''");
                    sb.AppendLine(" 		WHERE 1=1");
                    sb.AppendLine(" 		  AND A.RetailOrderID=@RetailOrderID");
                    sb.AppendLine(" 		  AND (EXISTS(SELECT 1 FROM KS2_SortingTemp CA WHERE CA.RetailOrderID=A.RetailOrderID AND CA.KBAutoID=B.AutoID)");
                    sb.AppendLine(" 		         OR ( isnull(A.Customer_id,'')<>'')");
                    sb.AppendLine(" 			  )");
                    sb.AppendLine(" END");

                    using (DbCommand comm = db.GetSqlStringCommand(sb.ToString()))
                    {
                        comm.Connection = Conn;
                        db.AddInParameter(comm, "RetailOrderID", DbType.AnsiString, RetailOrderID);
                        db.AddInParameter(comm, "EOrderID", DbType.AnsiString, EOrderID);
                        DataSet ds = Tool.ExecuteQueryForLog(db, comm, null);
                        ds.Tables[0].TableName = "GoodsInfo";
                        return ds;
                    }
                }
            }
            catch (Exception ex)
            {
                // Always logs the batch text and rethrows, whatever LogIdentity is set to.
                Log.Instance.SaveLog("KS2_RetailOrderDelivery.GetDeliveryGoodsInfoForOnlineStatus(string RetailOrderID, string EOrderID)", ex, sb.ToString());
                throw ex;
            }
        }
        #endregion

        #region 生成分成账单会员充值
        /// <summary>
        /// Writes one posted Charges bill for a delivery and copies its goods lines from the
        /// tbSharPolicy table. It runs on the caller's connection and transaction, so both inserts
        /// commit or roll back with the caller's work. The caller's sb is overwritten. The header
        /// Amount is the amount argument as given, while each line Amount is the negated value of
        /// column amountField. Returns the new bill number.
        /// </summary>
        private static string BuildCharges(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, string tbSharPolicy, string customer_ID
               , string retailOrderId, string deliveryID, string eOrderID, string amountField, decimal amount, string userNo)
        {
            // The bill number is taken before any insert and is used for both the header and the
            // line rows.
            string billNo = Torvoza.Fgs.DAL.Generic.GetNewBillNo("F", "Charges", "Charge_No", customer_ID);
            string remark = string.Format("电商发货自动产生。零售订单号：{0}；线上订单号：{1}；仓库发货单号：{2}"
                , retailOrderId, eOrderID, deliveryID);

            // Resetting Length empties the caller's builder, so any SQL it held is lost.
            sb.Length = 0;
            sb.AppendLine("INSERT Charges(Charge_No, Customer_ID, Charge_Date, Item, Amount, Remarks");
            sb.AppendLine(", Posted, PostUser, PostedDate, Input_Date, Operator, RetailOrderID, BillID, BillType)");
            // CONVERT style 120 cut to CHAR(10) stores today as a yyyy-mm-dd date without time,
            // while PostedDate and Input_Date keep the full time.
            sb.AppendLine("VALUES(@Charge_No, @Customer_ID, CONVERT(CHAR(10),GETDATE(),120), '代发分成', @Amount, @Remarks");
            // The delivery ID is stored as BillID with BillType 1, and the same operator is
            // written as both poster and operator.
            sb.AppendLine(", 1, @Operator, GETDATE(), GETDATE(), @Operator, @RetailOrderID, @DeliveryID, 1)");

            DbCommand cmd = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(cmd, "@Charge_No", DbType.AnsiString, billNo);
            db.AddInParameter(cmd, "@Customer_ID", DbType.AnsiString, customer_ID);
            db.AddInParameter(cmd, "@Amount", DbType.Decimal, amount);
            db.AddInParameter(cmd, "@Remarks", DbType.AnsiString, remark);
            db.AddInParameter(cmd, "@Operator", DbType.AnsiString, userNo);
            db.AddInParameter(cmd, "@RetailOrderID", DbType.AnsiString, retailOrderId);
            db.AddInParameter(cmd, "@DeliveryID", DbType.AnsiString, deliveryID);
            cmd.Connection = conn;
            cmd.Transaction = trans;
            cmd.ExecuteNonQuery();

            sb.Length = 0;
            sb.AppendLine("INSERT ChargesGoodsList(ID, Charge_No, Goods_No, ColorID, Long, Size, Quantity");
            sb.AppendLine(", UnitPrice, DiscountPrice, Amount)");
            sb.AppendLine("SELECT NEWID(), @Charge_No, Goods_No, ColorID, Long, Size, Quantity");
            // tbSharPolicy must have Goods_No, ColorID, Long, Size, Quantity, DpPrice,
            // DiscountPrice and the amountField column. For example, a row with 12.5 in that
            // column gets a line Amount of -12.5.
            sb.AppendLine(string.Format(", DpPrice, DiscountPrice, -[{0}]", amountField));
            // Every row of the table becomes a line, so the table should hold only this delivery's
            // goods.
            sb.AppendLine(string.Format("FROM {0}", tbSharPolicy));

            cmd = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(cmd, "@Charge_No", DbType.AnsiString, billNo);
            cmd.Connection = conn;
            cmd.Transaction = trans;
            cmd.ExecuteNonQuery();

            return billNo;
        }
        #endregion

        #region 审核分拣数据
        /// <summary>
        /// 审核分拣数据
        /// </summary>
        /// <param name="retailorderid"></param>
        /// <returns></returns>
        public DataSet SelectSortingDataByID(string retailorderid) {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sbSql.Length = 0;
                    // GoodsWeight is Heavy when IsWeighed is 1, falling back to 1 when Heavy is
                    // null, and 1 otherwise. For example, IsWeighed 1 with Heavy 2.3 gives 2.3,
                    // and IsWeighed 0 gives 1.
                    sbSql.AppendLine("SELECT  B.SortingID,A.RetailOrderID,A.KSCustomer_ID, CASE WHEN A.IsWeighed = 1 THEN ISNULL(a.Heavy,1) ELSE 1 END GoodsWeight");
                    sbSql.AppendLine("FROM KS2_RetailOrder A ");
                    // The inner join returns one row per Sorting row of the order and an empty
                    // table when the order has none.
                    sbSql.AppendLine("     INNER JOIN Sorting B ON A.RetailOrderID=B.RetailOrderID");
                    sbSql.AppendLine("WHERE A.RetailOrderID = @RetailOrderID");

                    using (DbCommand comm = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        db.AddInParameter(comm, "RetailOrderID", DbType.AnsiString, retailorderid);
                        comm.Connection = conn;
                        return db.ExecuteDataSet(comm);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_RetailOrderDelivery(SelectSortingDataByID)", ex, sbSql.ToString());
                throw ex;
            }
        }
        #endregion

        /// <summary>
        /// 根据线上订单查询订单
        /// </summary>
        /// <param name="eorderID">线上订单ID</param>
        public DataTable GetDeliveryInfoByOrderID(string retailOrderID, string eorderID, int platformID)
        {
            // Forwards to the four-argument overload with the last argument set to true.
            return GetDeliveryInfoByOrderID(retailOrderID, eorderID, platformID, true);
        }

    }
}
