/*
 * Looks up retail-order sortings for delivery by building a chain of temporary tables on one open
 * connection. GetFindTemp turns the condition DataSet and the user's customer and warehouse rights
 * into a table of SortingIDs, with row numbers when paging. FindCount counts that table.
 * FindByPageIndex cuts one page out of it and hands it to GetPageDetailInfo, which returns a
 * Sorting header table and a SortingDetail table. The helpers share the builder sb, resetting it
 * with Length = 0 before each statement, and every temp table is used on the connection the public
 * method opened. GetRefundInfo is a separate count of one order's refund-affected lines.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Torvoza.Common.Dal;
using Torvoza.DataTableEx;
using Torvoza.Fgs.DAL;
using Torvoza.Kingshop.Commons;

namespace Torvoza.Kingshop.NewDal
{
    public partial class KS2_RetailOrderDelivery
    {
        /// <summary>
        /// -1 marks the size count as not loaded yet, so SizeCount asks Tool.GetSizeCount once per
        /// instance and keeps the answer.
        /// </summary>
        private int _intSizeCount = -1;
        private int SizeCount
        {
            get
            {
                // If Tool.GetSizeCount itself returned -1, the value would be fetched again on
                // every access.
                if (_intSizeCount == -1)
                {
                    _intSizeCount = Tool.GetSizeCount();
                }
                return _intSizeCount;
            }
        }

        

        /// <summary>
        /// Builds the filtered SortingID table without row numbers and returns its row count in
        /// result.Result. The count is of distinct SortingIDs, not orders, so an order split into
        /// two sortings adds 2.
        /// </summary>
        public ResultObject FindCount(DataSet dsFindCondition, string userNo)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            ResultObject result = new ResultObject();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    // The returned table name is queried below on this same open connection, so
                    // the count must run before the using block closes it.
                    string tbSortingID = GetFindTemp(dsFindCondition, db, conn,userNo);


                    strSql.Length = 0;
                    strSql.AppendLine(@"SELECT COUNT(1)");
                    strSql.AppendLine(@"  FROM [" + tbSortingID + "] A");
                    using (DbCommand cmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = conn;
                        // COUNT(1) comes back as an int, which is why the direct cast holds. No
                        // matching rows gives 0.
                        result.Result = (int)db.ExecuteScalar(cmd);
                    }

                    return result;
                }
            }
            catch (Exception ex)
            {
                // The logged SQL is whatever strSql holds at the time of failure; it is still
                // empty if the exception came from inside GetFindTemp.
                Log.Instance.SaveLog("KS2_RetailOrderDelivery(FindCount)", ex, strSql.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Counts the goods lines of one order whose refund state matters for sorting: lines with
        /// RefundStatus SUCCESS, and lines waiting for seller agreement when the order's customer
        /// has no KS2_RefundGoodsCanSorting option set. A line only counts if it has a
        /// KS2_SortingTemp row, unless the order has a non-empty Customer_id. Example: lines in
        /// SUCCESS, WAIT_SELLER_AGREE with the option '1', and no status give 1. An unknown order
        /// gives 0.
        /// </summary>
        public int GetRefundInfo(string retailOrderID)
        {
            StringBuilder sb=new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    //获取申请售后的原订单数量
                    sb.Length = 0;
                    sb.AppendLine("SELECT COUNT(1)");
                    sb.AppendLine("FROM KS2_RetailOrder A WITH(NOLOCK)");
                    sb.AppendLine("INNER JOIN KS2_RetailOrderGoods B WITH(NOLOCK) ON A.RetailOrderID = B.RetailOrderID");
                    sb.AppendLine(" WHERE 1=1");
                    // The temp row must match both the order and the goods line, through KBAutoID
                    // equal to the line's AutoID.
                    sb.AppendLine("AND( EXISTS(SELECT 1 FROM KS2_SortingTemp CA WITH(NOLOCK) WHERE CA.RetailOrderID=A.RetailOrderID AND CA.KBAutoID=B.AutoID) OR isnull(A.Customer_id,'')<>'')");
                    sb.AppendLine("AND (ISNULL(B.RefundStatus, '') = 'SUCCESS'");
                    sb.AppendLine("           OR ");
                    sb.AppendLine("          (ISNULL(B.RefundStatus, '') = 'WAIT_SELLER_AGREE'");
                    sb.AppendLine("              AND NOT EXISTS(SELECT 1 FROM KS2_Options CA");
                    sb.AppendLine("              WHERE CA.KSCustomer_ID = A.KSCustomer_ID");
                    sb.AppendLine("                AND CA.[Key] = 'KS2_RefundGoodsCanSorting'");
                    // Only the exact values '1' or 'TRUE' count as the option being set; any other
                    // value leaves waiting lines counted.
                    sb.AppendLine("                AND (CA.[Data] = '1' OR CA.[Data] = 'TRUE'))");
                    sb.AppendLine("          )");
                    sb.AppendLine("	     )");
                    sb.AppendLine("  AND  A.RetailOrderID=@RetailOrderID");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                        // ExecuteScalar is run on the command directly, and ConvertToInt turns the
                        // scalar into the returned int.
                        int count = ConvertService.ConvertToInt(cmd.ExecuteScalar());//  [已申请售后原订单数量]
                        return count;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_RetailOrderDelivery(GetRefundInfo)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// pageIndex is 1-based. When it is above 0, rows with RowNumber in
        /// (pageSize*(pageIndex-1), pageSize*pageIndex] are copied to a page table; e.g. pageIndex
        /// 3 and pageSize 20 keep rows 41 to 60. pageIndex 0 or below skips paging and details
        /// every match.
        /// </summary>
        public ResultDataSet FindByPageIndex(DataSet dsFindCondition, int pageIndex, int pageSize, string userNo)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            ResultDataSet result = new ResultDataSet();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    // Passing pageIndex > 0 as isPage adds the RowNumber column that the page
                    // filter below needs; without it that WHERE would fail.
                    string tbSortingID = GetFindTemp(dsFindCondition, db, conn,userNo, (pageIndex > 0));
                    if (pageIndex > 0)
                    {
                        string tbSortingIDPage = DatabaseService.NewTempTableName();
                        strSql.Length = 0;
                        strSql.AppendLine(@"SELECT A.SortingID ");
                        strSql.AppendLine("  INTO [" + tbSortingIDPage + "]");
                        strSql.AppendLine("  FROM [" + tbSortingID + "] A");
                        strSql.AppendLine(" WHERE A.RowNumber > @PageBegin");
                        strSql.AppendLine("   AND A.RowNumber <= @PageEnd");
                        using (DbCommand cmd = db.GetSqlStringCommand(strSql.ToString()))
                        {
                            cmd.Connection = conn;
                            // PageBegin is exclusive and PageEnd inclusive, which keeps adjacent
                            // pages from overlapping.
                            db.AddInParameter(cmd, "PageBegin", System.Data.DbType.Int32, pageSize * (pageIndex - 1));
                            db.AddInParameter(cmd, "PageEnd", System.Data.DbType.Int32, pageSize * (pageIndex));

                            Tool.ExecuteNonQueryForLog(cmd);
                        }

                        tbSortingID = tbSortingIDPage;
                        // The page table gets its own clustered index on SortingID before
                        // GetPageDetailInfo joins against it.
                        Tool.CreateClusteredIndex(db, conn, strSql, tbSortingID, "SortingID");

                    }

                    result.Result = GetPageDetailInfo(db, conn, tbSortingID);

                    return result;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_RetailOrderDelivery(FindByPageIndex)", ex, strSql.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Filters in stages, each stored in a new temp table. The user's customer and warehouse
        /// rights become indexed tables. Orders matching the FindHelper conditions, version,
        /// customer right, keyword and delivery-fail filter are saved as distinct RetailOrderIDs.
        /// Their sortings within the warehouse rights become distinct SortingIDs. A final copy,
        /// numbered by SortingID when isPage is true, is indexed and its name returned.
        /// </summary>
        private string GetFindTemp(DataSet dsFindCondition, Database db, DbConnection conn, string UserNo, bool isPage = false)
        {
            DbCommand cmd;
            //检索条件
            FindHelper fh = new FindHelper(dsFindCondition);
            // Each AddCondition pairs a condition ID in dsFindCondition with the SQL expression it
            // filters, the parameter type and, where given, the comparison operator.
            // GetConditionSQL and Parameters later supply the clauses and their values.
            fh.AddCondition("RetailOrderID", "A.RetailOrderID", DbType.AnsiString);
            //包含线上订单号的检索，分线上和线下两种情况
            fh.AddCondition("EOrderID", "DBO.GetEOrderIDByRetailOrderID(A.RetailOrderID)", DbType.AnsiString);
            fh.AddCondition("KSCustomer_ID", "B.KSCustomer_ID", DbType.AnsiString);
            //分拣开始日期
            fh.AddCondition("RetailOrderDateBegin", "A.RetailOrderDate", DbType.DateTime, ">=");
            //分拣结束日期
            fh.AddCondition("RetailOrderDateEnd", "A.RetailOrderDate", DbType.DateTime, "<=");
            //分拣状态
            fh.AddCondition("OperatorStatusID", "A.OperatorStatusID", DbType.AnsiString, "=");
            //物流ID
            fh.AddCondition("LogisticsID", "A.LogisticsID", DbType.AnsiString);
            //快递单号
            fh.AddCondition("ExpressNo", "A.ExpressNo", DbType.AnsiString, "=");
            // NULL SellerFlag is read as 0, so filtering on 0 also matches orders with no flag.
            fh.AddCondition("SellerFlag", "ISNULL(A.SellerFlag,0)", DbType.Int16, "=");
            fh.AddCondition("OperatorRemark", "A.OperatorRemark", DbType.AnsiString);

            // The rights table is joined below, where a Customer_ID of '全部' grants every customer.
            var rightCustomer = new KS2_Customer().GetRightCustomer(UserNo, conn);//取得该用户有权限商家临时表


            Tool.CreateClusteredIndex(db, conn, sb, rightCustomer, "Customer_ID");

            var wareHouse = new KS2_Commons().GetRightWarehouse(UserNo, conn);

            Tool.CreateClusteredIndex(db, conn, sb, wareHouse, "WareHouse_No");

            sb.Length = 0;
            string tbRetailOrderID = DatabaseService.NewTempTableName();
            sb.AppendLine(@"SELECT DISTINCT A.RetailOrderID");
            sb.AppendLine(" INTO [" + tbRetailOrderID + "]");
            sb.AppendLine(" FROM KS2_RetailOrder A ");
            sb.AppendLine(" INNER JOIN KS2_Customer B ON a.KSCustomer_ID=b.KSCustomer_ID");
            // 2=2 lets every appended filter start with AND, including the FindHelper clauses.
            sb.AppendLine(@" WHERE 2=2 " + fh.GetConditionSQL());
            
            DataRow kingshopVersionRow = dsFindCondition.Tables[0].FirstRow("ID='KingshopVersion'");
            // Only when the KingshopVersion condition converts to 2 are orders limited to
            // PlatformID 0 or 50; a missing row adds no limit.
            if (kingshopVersionRow != null && ConvertService.ConvertToInt(kingshopVersionRow["Data"]) == 2)
            {
                //如果是分销版金银版
                sb.AppendLine("   AND A.PlatformID IN (0, 50)");
            }

            sb.AppendFormat("AND EXISTS (SELECT 1 FROM {0} WHERE Customer_ID=B.Customer_ID OR Customer_ID='全部') \n", rightCustomer);
            // The keyword is a substring search over these order, remark, express, receiver and
            // manual fields, all sharing one @Keyword parameter.
            if (dsFindCondition.Tables[0].Select("ID='Keyword'").Length != 0)
            {
                sb.AppendLine("AND (A.RetailOrderID LIKE '%'+@Keyword+'%' OR A.EOrderID LIKE '%'+@Keyword+'%' OR A.SellerRemark LIKE '%'+@Keyword+'%' ");
                sb.AppendLine("OR A.BuyerRemark LIKE '%'+@Keyword+'%' OR A.OperatorRemark LIKE '%'+@Keyword+'%' OR A.ExpressNo LIKE '%'+@Keyword+'%'");
                sb.AppendLine("OR A.ReceiverName LIKE '%'+@Keyword+'%' OR A.ReceiverState LIKE '%'+@Keyword+'%' OR A.ReceiverCity LIKE '%'+@Keyword+'%'");
                sb.AppendLine("OR A.ReceiverDistrict LIKE '%'+@Keyword+'%' OR A.ReceiverAddress LIKE '%'+@Keyword+'%' OR A.ReceiverMobile LIKE '%'+@Keyword+'%'");
                sb.AppendLine("OR A.ReceiverPhone LIKE '%'+@Keyword+'%' OR A.Manual_ID LIKE '%'+@Keyword+'%')");
            }

            // deliveryFailReason stays null unless free text is chosen, and that decides whether
            // @DeliveryFailReason is added to the command below.
            string deliveryFailReason = null;
            DataRow failReasonRow = dsFindCondition.Tables[0].FirstRow("ID='DeliveryFailReason'");
            if (failReasonRow != null)
            {
                var failReasonFilter = failReasonRow["Data"].ToString().Trim();
                // '正常订单' (normal order) keeps orders whose latest delivery error is empty, and
                // '发货失败' (delivery failed) keeps those with one. Any other text is used as a LIKE
                // pattern unchanged, so without wildcards it must equal the whole error text.
                if (failReasonFilter == "正常订单")
                {
                    failReasonFilter = " = '' ";
                }
                else if (failReasonFilter == "发货失败")
                {
                    failReasonFilter = " <> '' ";
                }
                else if (failReasonFilter == "全部")
                {
                    failReasonFilter = "";
                }
                else
                {
                    deliveryFailReason = failReasonFilter;
                    failReasonFilter = " LIKE @DeliveryFailReason ";
                }
                // An empty filter means the '全部' choice, so no fail-reason filter is added at all.
                if (!string.IsNullOrEmpty(failReasonFilter))
                {
                    // The error compared is the latest Delivery-type print error by highest
                    // AutoID; an order with no logged error compares as ''.
                    sb.AppendLine(" AND (ISNULL((select TOP 1 ErrorInfo from KS2_ExpressEBillPrintErrorLog eelog where eelog.RetailOrderID=A.RetailOrderID and eelog.PrintType='Delivery' Order BY AutoID desc),'')) " + failReasonFilter + " ");
                }
            }

            using (cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                foreach (FindParameter para in fh.Parameters)
                {
                    db.AddInParameter(cmd, para.Name, para.DbType, para.Value);
                }
                // This test must match the one that appended the keyword SQL, or @Keyword would be
                // left without a value.
                if (dsFindCondition.Tables[0].Select("ID='Keyword'").Length != 0)
                {
                    db.AddInParameter(cmd, "Keyword", System.Data.DbType.AnsiString, dsFindCondition.Tables[0].Select("ID='Keyword'")[0]["Data"].ToString());
                }
                if (deliveryFailReason != null)
                {
                    db.AddInParameter(cmd, "DeliveryFailReason", System.Data.DbType.AnsiString, deliveryFailReason);
                }

                Tool.ExecuteNonQueryForLog(cmd);
            }

            sb.Length = 0;
            // The clustered index on RetailOrderID supports the join from Sorting in the next
            // step.
            sb.AppendLine(@"CREATE CLUSTERED INDEX IX_RetailOrderID ON [dbo].[" + tbRetailOrderID + "] (RetailOrderID ASC)");
            using (cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                Tool.ExecuteNonQueryForLog(cmd);
            }

            string tbPermittedSortingID = DatabaseService.NewTempTableName();
            sb.Length = 0;
            sb.AppendLine(@"SELECT DISTINCT A.SortingID");
            sb.AppendLine(" INTO [" + tbPermittedSortingID + "]");
            sb.AppendLine(" FROM Sorting A  INNER JOIN [" + tbRetailOrderID + "] B ON A.RetailOrderID = B.RetailOrderID");
            // This EXISTS follows the join's ON clause directly, so it acts as part of the join
            // condition. A WareHouse_No of '全部' grants every warehouse.
            sb.AppendFormat("AND EXISTS (SELECT 1 FROM {0} WHERE WareHouse_No=A.WareHouse_No OR WareHouse_No='全部') \n", wareHouse);
                        
            // The index statement runs in the same batch right after the SELECT INTO creates the
            // table.
            sb.AppendLine(@"CREATE CLUSTERED INDEX IX_SortingID ON [dbo].[" + tbPermittedSortingID + "] (SortingID)");
            using (cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                Tool.ExecuteNonQueryForLog(cmd);
            }

            string tbSortingID = DatabaseService.NewTempTableName();
            sb.Length = 0;
            sb.AppendLine("SELECT A.SortingID");
            // Row numbers follow SortingID order, so pages are stable for the same data.
            if (isPage)
            {
                sb.AppendLine("     , ROW_NUMBER() OVER (ORDER BY A.SortingID) AS RowNumber");
            }
            sb.AppendLine("  INTO [" + tbSortingID + "]");
            sb.AppendLine("  FROM [" + tbPermittedSortingID + "] A ");

            using (cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                Tool.ExecuteNonQueryForLog(cmd);
            }

            // Indexing the returned table on SortingID serves both the page filter and the EXISTS
            // lookups in GetPageDetailInfo.
            Tool.CreateClusteredIndex(db, conn, sb, tbSortingID, "SortingID");
            
            return tbSortingID;
        }

        /// <summary>
        /// Collects the goods of each sorting in the page with per-size sums, then
        /// p_GetColDataFromSize turns that into rows carrying a Size column in table tb. From tb it
        /// returns two result sets. Sorting has one row per order and sorting with weight,
        /// receiver, refund flag, latest delivery error and last print date. SortingDetail has the
        /// goods lines for a single SortingID, which is taken from tb with TOP 1 and no ordering.
        /// </summary>
        private DataSet GetPageDetailInfo(Database db, DbConnection conn, string tbSortingID)
        {
            DbCommand cmd;
            DataSet ds;
            string tbGoodsHeavy = DatabaseService.NewTempTableName();

            //货品重量表
            string tb = DatabaseService.NewTempTableName();
            sb.Length = 0;
            // GoodsWeight is fixed at 1 here. The header query below works out the real weight
            // from order and barcode data.
            sb.AppendLine(@" SELECT a.RetailOrderID,a.SortingID,koa.ExpressNo,1 GoodsWeight,koa.LogisticsID,l.LogisticsName");
            sb.AppendLine(@"       ,b.Goods_no,c.ColorID,c.Long");
            // The per-size sum columns come from SizeField.GetSizeSinglSumField for intSizeCount
            // sizes over alias c.
            sb.AppendLine(@"," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendLine(@" INTO " + tbGoodsHeavy);
            sb.AppendLine(@" FROM Sorting a LEFT JOIN SortingGoods b ON a.SortingID = b.SortingID");
            sb.AppendLine(@"                INNER JOIN SortingDetail c ON b.SortingGoodsID=c.SortingGoodsID");
            sb.AppendLine(@"                LEFT JOIN KS2_RetailOrder koa ON a.RetailOrderID=koa.RetailOrderID");
            sb.AppendLine(@"                LEFT JOIN KS2_Logistics l ON koa.LogisticsID=l.LogisticsID");
            sb.AppendLine(" WHERE EXISTS (SELECT 1 FROM [" + tbSortingID + "] WHERE SortingID = A.SortingID) ");
            sb.AppendLine(" GROUP BY a.RetailOrderID,a.SortingID,koa.ExpressNo,koa.LogisticsID,l.LogisticsName");
            sb.AppendLine(@"         ,b.Goods_no,c.ColorID,c.Long");
            // The procedure reads tbGoodsHeavy and fills tb. Later queries rely on tb having
            // RetailOrderID, SortingID, Goods_No, ColorID, Long, Size, Quantity, ExpressNo,
            // LogisticsID and LogisticsName.
            sb.AppendLine(@" EXEC p_GetColDataFromSize '" + tbGoodsHeavy + "','" + tb + "'");
            using (cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                Tool.ExecuteNonQueryForLog(cmd);
            }

            sb.Length = 0;
            // These indexes match the join keys used on tb below: by order, by SKU and size, and
            // by both.
            sb.AppendLine(@"CREATE CLUSTERED INDEX IX_RetailOrderID ON [dbo].[" + tb + "] (RetailOrderID)");
            sb.AppendLine(@"CREATE NONCLUSTERED INDEX IX_RetailOrderList1 ON [dbo].[" + tb + "] (Goods_No, ColorID, Long, Size)");
            sb.AppendLine(@"CREATE NONCLUSTERED INDEX IX_RetailOrderList2 ON [dbo].[" + tb + "] (RetailOrderID, Goods_No, ColorID, Long, Size)");
            using (cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                Tool.ExecuteNonQueryForLog(cmd);
            }

            string tbFirstSortingID = DatabaseService.NewTempTableName();
            sb.Length = 0;
            sb.AppendLine("SELECT TOP 1 SortingID");
            sb.AppendLine("INTO " + tbFirstSortingID);
            sb.AppendLine("FROM " + tb);
            using (cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                Tool.ExecuteNonQueryForLog(cmd);
            }

            //分拣主表
            sb.Length = 0;
            sb.AppendLine(@"SELECT  CAST(0 AS BIT) AS Selected ");
            sb.AppendLine(@"       ,CONVERT(bit,CASE WHEN ISNULL(koa.OperatorStatusID,0)=4 THEN 1 ElSE 0 END) IsExamine ");
            // A weighed order shows its recorded Heavy. Otherwise weight is quantity times the
            // barcode weight, with a missing weight counting as 1; e.g. 2 units at 0.5 and 3
            // unweighted units give 2*0.5 + 3*1 = 4.
            sb.AppendLine(@"       ,a.RetailOrderID,a.SortingID,a.ExpressNo, CASE WHEN koa.IsWeighed = 1 THEN MAX(ISNULL(koa.Heavy,0)) ELSE SUM(a.Quantity*ISNULL(kob.Heavry,1)) END GoodsWeight,a.LogisticsID,a.LogisticsName");
            sb.AppendLine(@"       ,koa.RetailOrderDate,kc.SellerNo,koa.ReceiverName,koa.ReceiverNameEncrypt,ISNULL(koa.ReceiverState,'')+ISNULL(koa.ReceiverCity,'')+ISNULL(koa.ReceiverDistrict,'')+ISNULL(koa.ReceiverStreet,'')+ ISNULL(koa.ReceiverAddress,'') ReceiverAddress,koa.ReceiverAddressEncrypt,koa.BuyerNo");
            // The order is marked as refund-applied if any of its lines is, since this takes the
            // max over the per-line flags.
            sb.AppendLine(@"       ,CONVERT(BIT,MAX(kob.IsApplyRefund)) IsApplyRefund "); //是否申请了退换货 0表示未申请 1 表示申请了
            sb.AppendLine(@"       ,koa.SellerRemark,koa.BuyerRemark,koa.OperatorRemark,ISNULL(koa.SellerFlag,0) AS SellerFlag ");
            sb.AppendLine(@"       ,koa.KSCustomer_ID,koa.PlatformID");
            sb.AppendLine(@"       ,SUM(a.Quantity) Quantity,koa.IsWeighed,koa.IsJitx,koa.OldEOrderID,koa.EOrderID,kc.RealUserId");
            // Same latest-error lookup as the fail-reason filter, so the shown ErrorInfo agrees
            // with what that filter tested.
            sb.AppendLine(@"       ,ISNULL((select TOP 1 ErrorInfo from KS2_ExpressEBillPrintErrorLog eelog where eelog.RetailOrderID=A.RetailOrderID AND eelog.PrintType='Delivery' Order BY AutoID desc),'') ErrorInfo ");
            sb.AppendLine(@"       ,(select MAX(PrintDate) from KS2_ExpressPrintLog epl where epl.RetailOrderID=A.RetailOrderID) PrintDate");
            sb.AppendLine(@"     , ISNULL(koa.PriorityDelivery,0) PriorityDelivery, ISNULL(koa.QualityCheckFlag,0) QualityCheckFlag, koa.PackingRequirement");
            sb.AppendLine(@"       , ISNULL(koa.DeliveryToDoor, 0) DeliveryToDoor, ISNULL(koa.IsManual, 0) IsManual");
            sb.AppendLine(@"FROM " + tb + @" a INNER JOIN KS2_RetailOrder koa ON a.RetailOrderID=koa.RetailOrderID ");
            sb.AppendLine(@"                         INNER JOIN (");
            sb.AppendLine(@"                             SELECT CA.RetailOrderID, CA.Goods_No, CA.ColorID, CA.Long, CA.Size, MAX(CB.Heavry) Heavry");
            // An empty status, SELLER_REFUSE_BUYER or CLOSED counts as no refund; any other status
            // counts as applied.
            sb.AppendLine(@"                                 , MAX(CASE WHEN ISNULL(CA.RefundStatus, '') = '' OR ISNULL(CA.RefundStatus, '') = 'SELLER_REFUSE_BUYER' OR ISNULL(CA.RefundStatus, '') = 'CLOSED' THEN 0 ELSE 1 END) IsApplyRefund");
            sb.AppendLine(@"                             FROM KS2_RetailOrderGoods CA");
            // Several barcodes can share a goods, color, long and size, so their weight is reduced
            // to the maximum.
            sb.AppendLine(@"                             LEFT JOIN KS2_GoodsHeavy CB ON CA.BarCode = CB.BarCode");
            sb.AppendLine(@"                             WHERE EXISTS (SELECT 1 FROM " + tb + @" TA WHERE CA.RetailOrderID = TA.RetailOrderID)");
            sb.AppendLine(@"                             GROUP BY CA.RetailOrderID, CA.Goods_No, CA.ColorID, CA.Long, CA.Size");
            sb.AppendLine(@"                         ) kob ON a.RetailOrderID=kob.RetailOrderID AND kob.Goods_no=a.Goods_no AND kob.ColorID=a.ColorID AND kob.Long=a.Long  AND kob.Size=a.Size");
            sb.AppendLine(@"                         LEFT JOIN KS2_Customer kc ON koa.KSCustomer_ID=kc.KSCustomer_ID");
            // The receiver parts are grouped on their own columns because the address is
            // concatenated from them in the select list.
            sb.AppendLine(@"GROUP BY CONVERT(bit,CASE WHEN ISNULL(koa.OperatorStatusID,0)=4 THEN 1 ElSE 0 END) ");
            sb.AppendLine(@"       ,a.RetailOrderID,a.SortingID,a.ExpressNo,GoodsWeight,a.LogisticsID,a.LogisticsName");
            sb.AppendLine(@"       ,koa.RetailOrderDate,kc.SellerNo,koa.ReceiverName,koa.ReceiverAddress,koa.BuyerNo");
            sb.AppendLine(@"       ,koa.SellerRemark,koa.BuyerRemark,koa.OperatorRemark,koa.SellerFlag");
            sb.AppendLine(@"       ,koa.KSCustomer_ID,koa.ReceiverState,koa.ReceiverCity,koa.ReceiverDistrict,koa.ReceiverStreet,koa.IsWeighed,koa.PlatformID,koa.IsJitx,koa.OldEOrderID,koa.EOrderID,kc.RealUserId,koa.ReceiverAddressEncrypt,koa.ReceiverNameEncrypt");
            sb.AppendLine(@"     , koa.PriorityDelivery, koa.QualityCheckFlag, koa.PackingRequirement, koa.DeliveryToDoor, koa.IsManual");

            // The second result set becomes SortingDetail: goods quantities per SKU and size for
            // the one sorting in tbFirstSortingID.
            sb.AppendLine(@"SELECT a.SortingID,a.Goods_No,g.Goods_Name,a.ColorID,vgc.Color,a.Long,a.Size");
            sb.AppendLine(@"      ,SUM(a.Quantity) Quantity,isnull(g.HelpRemember,'') HelpRemember");
            sb.AppendLine(@"      , KOB.PriorityDelivery, KOB.QualityCheckFlag, KOB.[ProblemDesc], KOB.[OrderLabel]");
            sb.AppendLine(@"FROM " + tb + @" a INNER JOIN Goods g ON a.Goods_No=g.Goods_No ");
            sb.AppendLine(@"                         INNER JOIN " + tbFirstSortingID + @" ts ON a.SortingID=ts.SortingID");
            sb.AppendLine(@"                         INNER JOIN vGoodsColor vgc ON a.Goods_NO=vgc.Goods_NO AND a.ColorID=vgc.ColorID");
            // KOB gathers flags per sorting and SKU over the order lines. MAX means one flagged
            // line is enough to set PriorityDelivery or QualityCheckFlag.
            sb.AppendLine(@"                         LEFT JOIN (SELECT TA.SortingID, TB.Goods_No, TB.ColorID, TB.Long, TB.Size");
            sb.AppendLine(@"                                           , MAX(CONVERT(INT, PriorityDelivery)) PriorityDelivery");
            sb.AppendLine(@"                                           , MAX(CONVERT(INT, QualityCheckFlag)) QualityCheckFlag");
            // The ProblemDesc and OrderLabel lists are built over the row's own order lines;
            // STUFF removes the leading comma.
            sb.AppendLine(@"                                           , STUFF((SELECT DISTINCT ',' + CA.[ProblemDesc]");
            sb.AppendLine(@"                                                    FROM [KS2_RetailOrderGoods] CA");
            sb.AppendLine(@"                                                    INNER JOIN [" + tb + "] CB ON CA.RetailOrderID = CB.RetailOrderID AND CB.SortingID = TA.SortingID AND CA.Goods_No = TB.Goods_No AND CA.ColorID = TB.ColorID AND CA.Long = TB.Long AND CA.Size = TB.Size");
            sb.AppendLine(@"                                                    WHERE ISNULL(CA.[ProblemDesc], '') <> ''");
            sb.AppendLine(@"                                                   FOR XML PATH('')), 1, 1, '') AS [ProblemDesc]");
            sb.AppendLine(@"                                           , STUFF((SELECT DISTINCT ',' + CA.[OrderLabel]");
            sb.AppendLine(@"                                                    FROM [KS2_RetailOrderGoods] CA");
            sb.AppendLine(@"                                                    INNER JOIN [" + tb + "] CB ON CA.RetailOrderID = CB.RetailOrderID AND CB.SortingID = TA.SortingID AND CA.Goods_No = TB.Goods_No AND CA.ColorID = TB.ColorID AND CA.Long = TB.Long AND CA.Size = TB.Size");
            sb.AppendLine(@"                                                    WHERE ISNULL(CA.[OrderLabel], '') <> ''");
            sb.AppendLine(@"                                                   FOR XML PATH('')), 1, 1, '') AS [OrderLabel]");
            sb.AppendLine(@"                                   FROM [" + tb + @"] TA");
            sb.AppendLine(@"                                   INNER JOIN [KS2_RetailOrderGoods] TB ON TA.RetailOrderID = TB.RetailOrderID");
            sb.AppendLine(@"                                   GROUP BY TA.SortingID, TB.Goods_No, TB.ColorID, TB.Long, TB.Size");
            sb.AppendLine(@"                         ) KOB ON a.SortingID = KOB.SortingID AND KOB.Goods_No = a.Goods_No AND KOB.ColorID = a.ColorID AND KOB.Long = a.Long AND KOB.Size = a.Size");
            sb.AppendLine(@"GROUP BY a.SortingID,a.Goods_No,g.Goods_Name,a.ColorID,vgc.Color,a.Long,a.Size,isnull(g.HelpRemember,''), KOB.PriorityDelivery, KOB.QualityCheckFlag, KOB.[ProblemDesc], KOB.[OrderLabel]");

            using (cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                // Both SELECTs run in one command, so the DataSet holds exactly two tables,
                // renamed here in order.
                ds = db.ExecuteDataSet(cmd);
                ds.Tables[0].TableName = "Sorting";
                ds.Tables[1].TableName = "SortingDetail";
            }
            return ds;
        }

        /// <summary>
        /// Passes null as the third argument to the three-argument Find overload.
        /// </summary>
        public DataSet Find(DataSet dsFindCondition, string UserNo)
        {
            return Find(dsFindCondition, UserNo, null);
        }
    }
}
