/*
 * Recalculates order weights and logistics fees, records weighed weights, awards VIP points per
 * shipped goods line and reads e-mall order goods details, all as SQL built in a StringBuilder and
 * run against SQL Server. Caller-supplied DataTables are copied into temp tables with
 * DatabaseService.DataTableToSqlTmpTable, and their generated names are spliced into set-based
 * UPDATE and INSERT statements on the same open connection. UpdateIntegral runs inside the
 * caller's connection and transaction and calls SetVipUp after awarding points, which reads the
 * VIP grade before and after p_VipUp and logs any change. Every catch block logs the SQL last held
 * in the builder, then rethrows.
 */
using System;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Torvoza.Common.Dal;
using Torvoza.Fgs.DAL;
using System.Text;

namespace Torvoza.Kingshop.NewDal
{
    public partial class KS2_RetailOrderDelivery
    {
        /// <summary>
        /// dtSortingID must carry SortingID and GoodsWeight, since the temp table is joined on
        /// SortingID and its GoodsWeight feeds both the weight and the first-weight fee test.
        /// Weight is corrected first because the stage-cost match and the extra-weight fee formula
        /// both read A.Heavy.
        /// </summary>
        public void UpdateFactPostFeeHeavy(DataTable dtSortingID)
        {
            // 1.0 系统自动校正物流费用/表
            Database db = DatabaseService.NewDatabase();
            try
            {
                using (DbConnection connection = db.CreateConnection())
                {
                    connection.Open();
                    // The returned temp table name is concatenated into every later statement, so
                    // all of them are run on this same open connection.
                    string tmpSorting = DatabaseService.DataTableToSqlTmpTable(db, connection, dtSortingID);
                    // This name is used for the stage-cost matches that the SELECT INTO below
                    // creates, and the fee updates left-join that table.
                    string tableSys = DatabaseService.NewTempTableName();
                    DbCommand cmd;

                    // 1.1 修正订单重量
                    sb.Length = 0;
                    sb.AppendLine("UPDATE KS2_RetailOrder SET");
                    // Weight is rounded to two decimals, and a null or zero result becomes 1. For
                    // example, GoodsWeight 2.346 gives 2.35, while 0.004 rounds to 0.00 and
                    // becomes 1. Only orders with a sorting row in the input table are touched.
                    sb.AppendLine("   Heavy = CASE CONVERT(DECIMAL(18,2),ISNULL(ts.GoodsWeight, 0)) WHEN 0 THEN 1 ELSE CONVERT(DECIMAL(18,2),ts.GoodsWeight) END");
                    sb.AppendLine("FROM KS2_RetailOrder A");
                    sb.AppendLine("INNER JOIN Sorting s ON a.RetailOrderID=s.RetailOrderID");
                    sb.AppendLine("INNER JOIN " + tmpSorting + " ts ON s.SortingID=ts.SortingID");
                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = connection;
                        cmd.ExecuteNonQueryForLog();
                    }

                    // 1.2 选出修正订单范围数据
                    sb.Length = 0;
                    // Counts the batch's orders whose LogisticsID has a KS2_LogisticsCost row. If
                    // there are none, the method returns here, and the using block still closes
                    // the connection; the stage table is then never created.
                    sb.AppendLine("SELECT COUNT(1)");
                    sb.AppendLine("FROM KS2_RetailOrder A");
                    sb.AppendLine("INNER JOIN Sorting S ON a.RetailOrderID = S.RetailOrderID");
                    sb.AppendLine("INNER JOIN " + tmpSorting + " TS ON S.SortingID = TS.SortingID");
                    sb.AppendLine("INNER JOIN KS2_LogisticsCost KLC ON A.LogisticsID = KLC.LogisticsID ");
                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = connection;
                        if (Torvoza.Core.ConvertService.ConvertToInt(cmd.ExecuteScalar()) <= 0)
                            return;
                    }

                    sb.Length = 0;
                    // SELECT INTO creates the stage-cost table. An order's row lands there when
                    // its receiver state and city are non-empty, the stage's province and city
                    // start with them, and Heavy lies in the half-open range (Minheavy, Maxheavy].
                    // With stages (0,3] and (3,5], Heavy 3.00 matches only the first.
                    sb.AppendLine("SELECT A.RetailOrderID, A.Heavy, KLS.Minheavy, KLS.Maxheavy, KLS.StageCost");
                    sb.AppendLine("INTO  " + tableSys);
                    sb.AppendLine("FROM KS2_RetailOrder A");
                    sb.AppendLine("INNER JOIN Sorting S ON a.RetailOrderID = S.RetailOrderID");
                    sb.AppendLine("INNER JOIN " + tmpSorting + " TS ON S.SortingID = TS.SortingID");
                    sb.AppendLine("INNER JOIN KS2_LogisticsStageCost KLS ON A.LogisticsID = KLS.LogisticsID ");
                    sb.AppendLine("AND KLS.Province like A.ReceiverState+'%' AND KLS.City like A.ReceiverCity+'%' AND A.ReceiverState<>'' AND A.ReceiverCity<>''");
                    sb.AppendLine("WHERE 1 = 1");
                    sb.AppendLine("AND A.Heavy <= KLS.Maxheavy AND A.Heavy > KLS.Minheavy");
                    sb.AppendLine("");
                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = connection;
                        cmd.ExecuteNonQueryForLog();
                    }

                    // 2 更新数据至主表
                    // 2.1 仅地区相符（未设置市）的总费用
                    sb.Length = 0;
                    // Step 2.1 prices orders against province-level cost rows (City is empty). If
                    // GoodsWeight is at most Firstheavy, the fee is FirstheavyCost. Otherwise,
                    // with no stage cost, it is FirstheavyCost + CEILING((Heavy - Firstheavy) /
                    // HeavyUnit) * LastheavyCost; for example, 1, 10, 0.5, 4 and Heavy 2.2 give 10
                    // + CEILING(2.4) * 4 = 22. A matched non-zero StageCost replaces the whole
                    // formula.
                    sb.AppendLine("UPDATE KS2_RetailOrder SET ");
                    sb.AppendLine("     FactPostFee = CASE WHEN CONVERT(DECIMAL(18,2),TS.GoodsWeight)<=KLC.Firstheavy THEN KLC.FirstheavyCost ");
                    sb.AppendLine("WHEN ISNULL(T.StageCost, 0) = 0 THEN KLC.FirstheavyCost + CEILING((CONVERT(DECIMAL(18,2),ISNULL(A.Heavy,1))-KLC.Firstheavy)/KLC.HeavyUnit) * KLC.LastheavyCost ELSE T.StageCost END ");
                    sb.AppendLine("FROM KS2_RetailOrder A");
                    sb.AppendLine("INNER JOIN Sorting S ON a.RetailOrderID = S.RetailOrderID");
                    sb.AppendLine("INNER JOIN " + tmpSorting + " TS ON S.SortingID = TS.SortingID");
                    sb.AppendLine("INNER JOIN KS2_LogisticsCost KLC ON A.LogisticsID = KLC.LogisticsID  ");
                    sb.AppendLine("  AND KLC.Province like A.ReceiverState+'%' AND KLC.City not like A.ReceiverCity+'%' AND A.ReceiverState<>'' AND A.ReceiverCity<>''");
                    // A left join is used, so orders without a stage match still get the formula
                    // price, because their T.StageCost is null.
                    sb.AppendLine("LEFT JOIN [" + tableSys + "] T ON  A.RetailOrderID = T.RetailOrderID");
                    sb.AppendLine("WHERE KLC.City=''");
                    sb.AppendLine("");

                    // 2.2 地区和市相符的总费用
                    sb.AppendLine("UPDATE KS2_RetailOrder SET ");
                    sb.AppendLine("     FactPostFee = CASE WHEN CONVERT(DECIMAL(18,2),TS.GoodsWeight)<=KLC.Firstheavy THEN KLC.FirstheavyCost ");
                    sb.AppendLine("WHEN ISNULL(T.StageCost, 0) = 0 THEN KLC.FirstheavyCost + CEILING((CONVERT(DECIMAL(18,2),ISNULL(A.Heavy,1))-KLC.Firstheavy)/KLC.HeavyUnit) * KLC.LastheavyCost ELSE T.StageCost END ");
                    sb.AppendLine("FROM KS2_RetailOrder A");
                    sb.AppendLine("INNER JOIN Sorting S ON a.RetailOrderID = S.RetailOrderID");
                    sb.AppendLine("INNER JOIN " + tmpSorting + " TS ON S.SortingID = TS.SortingID");
                    sb.AppendLine("INNER JOIN KS2_LogisticsCost KLC ON A.LogisticsID = KLC.LogisticsID  ");
                    sb.AppendLine("  AND KLC.Province like A.ReceiverState+'%' AND KLC.City like A.ReceiverCity+'%' AND A.ReceiverState<>'' AND A.ReceiverCity<>''");
                    sb.AppendLine("LEFT JOIN [" + tableSys + "] T ON  A.RetailOrderID = T.RetailOrderID");
                    sb.AppendLine("");

                    // Executes both fee UPDATE statements as a single command.
                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = connection;
                        cmd.ExecuteNonQueryForLog();
                    }
                    connection.Close();
                }
            }
            catch (Exception e)
            {
                // The builder still holds the failing statement or batch, so the log records the
                // exact SQL alongside the exception before it is rethrown.
                Log.Instance.SaveLog("KS2_RetailOrderDelivery(UpdateFactPostFeeHeavy)", e, sb.ToString());
                throw e;
            }
        }

        /// <summary>
        /// The first table of dsSortingID must hold RetailOrderID and Heavy columns. Matching
        /// orders get that Heavy value, IsWeighed set to 1 and the database server's current time
        /// as WeighedTime; orders missing from the table are left unchanged.
        /// </summary>
        public void UpdateHeavy(DataSet dsSortingID)
        {            
            Database db = DatabaseService.NewDatabase();
            try
            {
                using (DbConnection connection = db.CreateConnection())
                {
                    connection.Open();
                    string tbl = DatabaseService.DataTableToSqlTmpTable(db, connection, dsSortingID.Tables[0]);
                    DbCommand cmd;

                    sb.Length = 0;
                    sb.AppendLine("UPDATE KS2_RetailOrder SET");
                    sb.AppendLine("    Heavy = B.Heavy");
                    sb.AppendLine("    , IsWeighed = 1");
                    sb.AppendLine("    , WeighedTime = GETDATE()");
                    sb.AppendLine("FROM KS2_RetailOrder A");
                    sb.AppendLine("INNER JOIN " + tbl + " B ON A.RetailOrderID = B.RetailOrderID");
                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = connection;
                        cmd.ExecuteNonQueryForLog();
                    }
                    connection.Close();
                }
            }
            catch (Exception e)
            {
                Log.Instance.SaveLog("KS2_RetailOrderDelivery(UpdateHeavy)", e, sb.ToString());
                throw e;
            }
        }

        /// <summary>
        /// 更新积分信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="trans"></param>
        /// <param name="tbRetailOrder"></param>
        /// <param name="Operator"></param>
        public void UpdateIntegral(Database db, DbConnection conn, DbTransaction trans, string tbRetailOrder, string Operator)
        {
            // This local builder hides the class-level sb, so this method and the SetVipUp calls
            // it makes share their own buffer, which the catch block logs. All statements run on
            // the caller's conn and trans, so committing or rolling back is left to the caller.
            // tbRetailOrder names a table of RetailOrderID values that limits both passes below.
            StringBuilder sb=new StringBuilder();
            DbCommand cmd=null;
            try
            {
                //更新会员积分至零售订单单品明细
                string tableSys = DatabaseService.NewTempTableName();//临时积分信息表
                DataTable dt = new DataTable();
                sb.Length = 0;
                // First pass reads one row per goods line that appears in KS2_SortingTemp, has a
                // Goods_No, belongs to an order listed in tbRetailOrder, and whose order has a
                // null or zero SaleTypeID. Rows are ordered by RetailOrderID, so dt.Rows[0] is the
                // lowest order ID in the batch.
                sb.AppendLine("select a.RetailOrderID,a.VIP,B.BarCode,b.Goods_No,ISNULL(B.Discount, 0) Discount ");
                sb.AppendLine("       ,d.DeliveryID,bc.ColorID,bc.Long,bc.Size,B.Quantity,ISNULL(b.TotalFee,0) TotalFee,kc.Customer_ID");
                sb.AppendLine("From KS2_RetailOrder a ");
                sb.AppendLine("INNER JOIN KS2_RetailOrderGoods b ON a.RetailOrderID=b.RetailOrderID ");
                sb.AppendLine("INNER JOIN KS2_SortingTemp C ON a.RetailOrderID=C.RetailOrderID AND B.AutoID =C.KBAutoID");
                sb.AppendLine("INNER JOIN Delivery d ON a.RetailOrderID=d.RetailOrderID");
                sb.AppendLine("INNER JOIN BarCode bc ON b.BarCode=bc.BarCode ");
                sb.AppendLine("INNER JOIN KS2_Customer KC ON KC.KSCustomer_ID=A.KSCustomer_ID");
                sb.AppendLine("WHERE ISNULL(b.Goods_No,'')<>'' ");
                sb.AppendLine("    AND Exists(SELECT 1 FROM " + tbRetailOrder + " WHERE RetailOrderID=a.RetailOrderID)");
                //积分的销售类型（积分特价、赠品）要在出库扫描单品时插入积分
                sb.AppendLine("AND ISNULL(A.SaleTypeID,0) = 0");
                sb.AppendLine("ORDER BY a.RetailOrderID ");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    dt = db.ExecuteDataSet(cmd, trans).Tables[0];
                }
                decimal decTotalIntegral = 0;
                string Customer_ID;
                DateTime now = DateTime.Now;
                // The option is read once per call. "1" floors each line's points on its own; any
                // other value stores two-decimal points per line and later subtracts the batch's
                // fractional remainder from one row.
                bool isIndependentIntegral = Generic.GetOptions("KS_DeliverSingleIndependentIntegral").Trim() == "1";
                foreach (DataRow dr in dt.Rows)
                {
                    // Lines without a VIP get no points row and trigger no grade update.
                    if (dr["vip"] == DBNull.Value || string.IsNullOrEmpty(dr["vip"].ToString()))
                        continue;
                    Customer_ID = ConvertService.ConvertToString(dr["Customer_ID"]);//订单对应的微店

                    decimal decLineIntegral = 0;//当前会员获取的积分
                    decimal Amount = ConvertService.ConvertToDecimal(dr["TotalFee"]);//订单总额

                    // 取VIP积分,取值优先级 VIP单品Integral大于 [TPController]大于商品档案Integral(积分表为空时)
                    sb.Length = 0;
                    // The procedure gets this line's VIP, goods number and discount, plus the
                    // tableSys name. The SELECT in the same batch then reads Integral and Amount
                    // from that table and scales them to this line's TotalFee: for example,
                    // Integral 10 per Amount 100 on TotalFee 235 gives 23.50. Rows with zero or
                    // null Amount or Integral are filtered out, which keeps the division from
                    // hitting zero.
                    sb.AppendFormat("exec p_GetVipIntegralPolicy @Vip=@Vip,@Goods_No=@Goods_No,@Discount=@Discount,@DataTable='{0}' ",
                        tableSys);
                    sb.AppendLine("SELECT Convert(decimal(18,2),(Integral/ISNULL(Amount,1)*" + dr["TotalFee"].ToString() + "))");
                    sb.AppendLine("FROM " + tableSys + " ");
                    sb.AppendLine("WHERE 1=1");
                    sb.AppendLine("  AND ISNULL(Amount,0)<>0 ");
                    sb.AppendLine("  AND ISNULL(Integral,0)<>0");//积分为0，则不获取积分大于0的处理
                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        db.AddInParameter(cmd, "Vip", DbType.AnsiString, dr["vip"].ToString());
                        db.AddInParameter(cmd, "Goods_No", DbType.AnsiString, dr["Goods_No"].ToString());
                        db.AddInParameter(cmd, "Discount", DbType.AnsiString, dr["Discount"].ToString());
                        cmd.Connection = conn;
                        cmd.Transaction = trans;
                        decLineIntegral = ConvertService.ConvertToDecimal(cmd.ExecuteScalar());
                    }


                    // When a line earns no points, the table is dropped before moving to the next
                    // line, because every iteration reuses the same tableSys name.
                    if (decLineIntegral==0)
                    {//积分为0，则不获取积分大于0的处理
                        //如果有临时表则删除
                        sb.Length = 0;
                        sb.AppendLine("drop table " + tableSys + " ");
                        using (cmd = db.GetSqlStringCommand(sb.ToString()))
                        {
                            cmd.Connection = conn;
                            cmd.Transaction = trans;
                            cmd.ExecuteNonQueryForLog();
                        }
                        continue;
                    }
                    // The running total keeps the unfloored two-decimal values, so the remainder
                    // can be worked out after the loop.
                    decTotalIntegral += decLineIntegral;//加上明细精确2位小数的积分总额

                    //根据4舍5入获取，积分默认是向下取整，向下取整的余额全部加到最后一条数据
                    decLineIntegral = Math.Floor(decLineIntegral);

                    //更新会员积分至零售订单单品明细          
                    sb.Clear();
                    sb.AppendLine("INSERT INTO [KS2_RetailOrderIntegral](");
                    sb.AppendLine("AutoID,RetailOrderID,VIP,ModuleId,BillId,BarCode,Goods_No");
                    sb.AppendLine(",ColorID,Long,Size,Quantity,Integral,Operator,InputTime");
                    sb.AppendLine(")");
                    sb.AppendLine("SELECT NEWID(),@RetailOrderID,@Vip,'WareOut',@DeliveryID,@BarCode,@Goods_No");
                    // Quantity and the points expression are spliced in as text, and one row is
                    // inserted per tableSys row. In independent mode the points are floored in SQL
                    // (23.50 becomes 23); otherwise 23.50 is stored. Every row gets the same
                    // InputTime, now, which the reconciliation below uses to find rows from this
                    // call. The batch then drops tableSys so the next line can reuse the name.
                    sb.AppendLine(",@ColorID,@Long,@Size," + dr["Quantity"].ToString());
                    //如果是独立计算则每个单品向下取整
                    if (isIndependentIntegral)
                    {
                        sb.AppendLine(",FLOOR(Convert(decimal(18,2),(Integral/ISNULL(Amount,1)*" + dr["TotalFee"].ToString() + "))),");
                    }
                    else
                    {    //获取会员的积分
                        sb.AppendLine(",Convert(decimal(18,2),(Integral/ISNULL(Amount,1)*" + dr["TotalFee"].ToString() + ")),");
                    }
                    sb.AppendLine("@Operator,@InputTime");
                    sb.AppendLine("FROM " + tableSys + " ");


                    sb.AppendLine("drop table " + tableSys + " ");


                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, dr["RetailOrderID"].ToString());
                        db.AddInParameter(cmd, "Vip", DbType.AnsiString, dr["vip"].ToString());
                        db.AddInParameter(cmd, "DeliveryID", DbType.AnsiString, dr["DeliveryID"].ToString());
                        db.AddInParameter(cmd, "BarCode", DbType.AnsiString, dr["BarCode"].ToString());
                        db.AddInParameter(cmd, "Goods_No", DbType.AnsiString, dr["Goods_No"].ToString());
                        db.AddInParameter(cmd, "ColorID", DbType.AnsiString, dr["ColorID"].ToString());
                        db.AddInParameter(cmd, "Long", DbType.AnsiString, dr["Long"].ToString());
                        db.AddInParameter(cmd, "Size", DbType.AnsiString, dr["Size"].ToString());
                        db.AddInParameter(cmd, "Operator", DbType.AnsiString, Operator);
                        db.AddInParameter(cmd, "InputTime", DbType.DateTime, now);
                        cmd.Connection = conn;
                        cmd.Transaction = trans;
                        cmd.ExecuteNonQueryForLog();
                    }

                    //更新会员等级

                    SetVipUp(db, conn, trans, sb, dr["RetailOrderID"].ToString(), Customer_ID, dr["vip"].ToString(), Operator, decLineIntegral, Amount);
                }

                // 根据四舍五入获取，积分默认是向下取整，向下取整的余额全部加到最后一条数据
                if (!isIndependentIntegral)
                {
                    // The remainder is the fractional part of the batch total. For lines of 23.50
                    // and 12.75, the total is 36.25, the floor is 36 and diff is 0.25. Subtracting
                    // 0.25 from one stored row leaves the stored points summing to 36.00.
                    decimal decPointInt = Math.Floor(decTotalIntegral);

                    decimal diff = decTotalIntegral - decPointInt;


                    // 没有取到行，直接跳过
                    if (dt.Rows.Count > 0 
                        && !string.IsNullOrEmpty(ConvertService.ConvertToString(dt.Rows[0]["RetailOrderID"])))
                    {
                        sb.Length = 0;
                        sb.AppendLine("UPDATE a SET a.Integral=a.Integral-@diff");
                        // The target is any one row of the first order in dt, written in this call
                        // (same InputTime), that holds at least diff points. If no row qualifies,
                        // nothing changes; when diff is 0, the update is a no-op.
                        sb.AppendLine("FROM KS2_RetailOrderIntegral a WHERE a.AutoID=(SELECT TOP 1 b.AutoID FROM KS2_RetailOrderIntegral b WHERE b.RetailOrderID=@RetailOrderID AND b.Integral>=@diff AND b.InputTime=@InputTime)");
                        using (cmd = db.GetSqlStringCommand(sb.ToString()))
                        {
                            db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, ConvertService.ConvertToString(dt.Rows[0]["RetailOrderID"]));
                            db.AddInParameter(cmd, "diff", DbType.Decimal, diff);
                            db.AddInParameter(cmd, "InputTime", DbType.DateTime, now);
                            cmd.Connection = conn;
                            cmd.Transaction = trans;
                            cmd.ExecuteNonQueryForLog();
                        }
                    }
                }

                //处理零售订单折价处理的积分
                //临时表名
                string tableSysIntegral = DatabaseService.NewTempTableName();
                string tableSysCheckIntegral = DatabaseService.NewTempTableName();
                //将中性订单折让积分单品平均
                sb.Clear();
                // Second pass: averages per-unit check points for each batch order, goods number
                // and discount price, using only CheckRetailOrderIntegral rows with positive
                // quantity. GetOldRetailOrderIDBySplitRetailOrderID maps each batch order ID to
                // the order the check rows are stored under. For example, rows of 10 points over 2
                // units and 9 points over 3 units average to (5 + 3) / 2 = 4.00.
                sb.AppendLine(" SELECT C.RetailOrderID,A.Goods_No,B.DiscountPrice,CAST(AVG(A.Integral/(CASE WHEN ISNULL(A.Quantity,0)=0 THEN 1 ELSE A.Quantity END))  AS DECIMAL(18,2))  Integral");
                sb.AppendLine(" INTO [" + tableSysCheckIntegral + "]");
                sb.AppendLine(" FROM CheckRetailOrderIntegral A");
                sb.AppendLine(" INNER JOIN vn_CheckGoods B ON A.CheckID=B.CheckID AND A.CheckGoodsID=B.CheckGoodsID");
                sb.AppendLine(" INNER JOIN [" + tbRetailOrder + "] C ON A.RetailOrderID=[dbo].GetOldRetailOrderIDBySplitRetailOrderID(C.RetailOrderID)");
                sb.AppendLine(" WHERE 1=1");
                sb.AppendLine(" AND A.Quantity>0");
                sb.AppendLine(" GROUP BY C.RetailOrderID,A.Goods_No,B.DiscountPrice");

                // The clustered index covers the three columns that the next query joins on.
                sb.AppendLine("CREATE CLUSTERED INDEX IX_RetailOrderID ON [dbo].[" + tableSysCheckIntegral + "] (RetailOrderID,Goods_No,DiscountPrice ASC)");

                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQueryForLog();
                }

                sb.Length = 0;
                // Selects lines of orders with a non-zero SaleTypeID whose goods number and
                // DiscountPrice match a check-points row, with points equal to the per-unit
                // average times Quantity (4.00 × 3 = 12.00). A VIP is not required here, and the
                // stored points are not floored.
                sb.AppendLine("select a.RetailOrderID,a.VIP,B.BarCode,b.Goods_No,ISNULL(B.Discount, 0) Discount,kc.Customer_ID ");
                sb.AppendLine("       ,d.DeliveryID,bc.ColorID,bc.Long,bc.Size,B.Quantity,ISNULL(b.TotalFee,0) TotalFee");
                sb.AppendLine("       ,CAST((E.Integral* B.Quantity) AS DECIMAL(18,2)) Integral");
                sb.AppendLine("INTO [" + tableSysIntegral + "]");
                sb.AppendLine("FROM KS2_RetailOrder a ");
                sb.AppendLine("INNER JOIN KS2_RetailOrderGoods b ON a.RetailOrderID=b.RetailOrderID ");
                sb.AppendLine("INNER JOIN KS2_SortingTemp C ON a.RetailOrderID=C.RetailOrderID AND B.AutoID =C.KBAutoID");
                sb.AppendLine("INNER JOIN Delivery d ON a.RetailOrderID=d.RetailOrderID");
                sb.AppendLine("INNER JOIN BarCode bc ON b.BarCode=bc.BarCode ");
                sb.AppendLine("INNER JOIN [" + tableSysCheckIntegral + "] E ON E.RetailOrderID = A.RetailOrderID AND E.Goods_No = B.Goods_No AND B.DiscountPrice=E.DiscountPrice");

                sb.AppendLine("INNER JOIN KS2_Customer KC ON KC.KSCustomer_ID=A.KSCustomer_ID");
                sb.AppendLine("WHERE ISNULL(b.Goods_No,'')<>'' ");
                sb.AppendLine("    AND Exists(SELECT 1 FROM " + tbRetailOrder + " WHERE RetailOrderID=a.RetailOrderID)");
                //非积分的销售类型（积分特价、赠品）要在出库扫描单品时插入积分
                sb.AppendLine("AND ISNULL(A.SaleTypeID,0) <> 0");
                sb.AppendLine("ORDER BY a.RetailOrderID ");


                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQueryForLog();
                }

                //再根据挂接的订单表插入积分
                sb.Length = 0;
                // Inserts every selected line with the server's current time rather than now; a
                // null VIP is written as an empty string.
                sb.AppendLine("INSERT INTO [KS2_RetailOrderIntegral](");
                sb.AppendLine("AutoID,RetailOrderID,VIP,ModuleId,BillId,BarCode,Goods_No");
                sb.AppendLine(",ColorID,Long,Size,Quantity,Integral,Operator,InputTime");
                sb.AppendLine(")");
                sb.AppendLine("SELECT NEWID(), RetailOrderID, ISNULL(VIP,''), 'WareOut', DeliveryID, BarCode, Goods_No");
                sb.AppendLine(", ColorID, Long, Size, Quantity, Integral, @Operator,getDate()");
                sb.AppendLine("FROM " + tableSysIntegral + " ");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    db.AddInParameter(cmd, "Operator", DbType.AnsiString, Operator);
                    cmd.ExecuteNonQueryForLog();
                }
                
                //更新会员等级
                sb.Clear();
                // Sums points and fee per order, VIP and customer so that grade recalculation runs
                // once per group. SetVipUp returns at once for a blank VIP, and a null VIP's
                // ToString gives an empty string.
                sb.AppendLine("SELECT A.RetailOrderID ,A.VIP,A.Customer_ID,SUM(A.TotalFee) TotalFee,SUM(A.Integral) Integral");
                sb.AppendLine("FROM "+tableSysIntegral+" A");
                sb.AppendLine(" WHERE 1=1");
                sb.AppendLine(" GROUP BY A.RetailOrderID ,A.VIP,Customer_ID");
                
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    DataTable dtOrderIntegral = db.ExecuteDataSet(cmd, trans).Tables[0];
                    foreach (DataRow drOrderIntegral in dtOrderIntegral.Rows)
                    {//应该只有一条数据
                        SetVipUp(db, conn, trans, sb, drOrderIntegral["RetailOrderID"].ToString(), drOrderIntegral["Customer_ID"].ToString(), drOrderIntegral["vip"].ToString(), Operator, ConvertService.ConvertToDecimal(drOrderIntegral["Integral"]),
                            ConvertService.ConvertToDecimal(drOrderIntegral["TotalFee"]));
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the local builder's content, which may be SQL last written by SetVipUp,
                // since the two share the same buffer. The plain throw keeps the original stack
                // trace.
                Log.Instance.SaveLog("KS2_RetailOrderDelivery(UpdateIntegral)", ex, sb.ToString());
                throw;
            }
        }

        /// <summary>
        /// 更新VIP等级
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="tran"></param>
        /// <param name="sb"></param>
        /// <param name="customer_ID"></param>
        /// <param name="strVip"></param>
        /// <param name="userNo"></param>
        /// <param name="integral"></param>
        /// <param name="amount"></param>
        private void SetVipUp(Database db,DbConnection conn,DbTransaction tran,StringBuilder sb,string retailOrderID, string customer_ID, string strVip, string userNo,
           decimal integral, decimal amount)
        {
            // Returns before any query for a blank VIP. Otherwise it reads the grade, runs
            // p_VipUp, reads the grade again and writes change records only when the two differ,
            // all on the caller's transaction. The caller's sb is cleared here, so its earlier
            // content is lost.
            if (string.IsNullOrWhiteSpace(strVip)) return;

            // This is read on every call. When the value is "1", Amount is sent to p_VipUp as 0,
            // so only points are passed on; for any other value the caller's amount is passed
            // unchanged.
            string vipUpType = Generic.GetOptions("VipUpCalcAmountType");
            string oldVipGrade = "";
            string newVipGrade = "";


            sb.Clear();
            sb.AppendLine("SELECT VipGrade FROM CustomerVip WHERE Vip=@Vip");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                db.AddInParameter(cmd, "Vip", DbType.AnsiString, strVip);
                cmd.Connection = conn;
                cmd.Transaction = tran;
                // The grade before the procedure runs, kept as a string so it can be compared with
                // the value read afterwards.
                oldVipGrade = ConvertService.ConvertToString(cmd.ExecuteScalar());
            }

            using (DbCommand cmd = db.GetStoredProcCommand("p_VipUp"))
            {
                if (vipUpType == "1")
                {
                    amount = 0;
                }

                db.AddInParameter(cmd, "Vip", DbType.AnsiString, strVip);
                db.AddInParameter(cmd, "Integral", DbType.Decimal, integral);
                db.AddInParameter(cmd, "Amount", DbType.Decimal, amount);
                cmd.Connection = conn;
                cmd.Transaction = tran;
                cmd.ExecuteNonQuery();

            }

            sb.Clear();
            sb.AppendLine("SELECT VipGrade FROM CustomerVip WHERE Vip=@Vip");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                db.AddInParameter(cmd, "Vip", DbType.AnsiString, strVip);
                cmd.Connection = conn;
                cmd.Transaction = tran;
                newVipGrade = ConvertService.ConvertToString(cmd.ExecuteScalar());
            }

            //写入VIP升级记录表
            if (oldVipGrade != newVipGrade)
            {
                sb.Clear();
                sb.AppendLine("INSERT VipGradeChangeList (Vip ,OldVipGrade ,NewVipGrade ,ChangeDate ,CheckID ,Remark)");
                // The remark joins a fixed prefix with the order ID inside SQL, and CheckID is
                // stored as an empty string.
                sb.AppendLine("VALUES(@Vip,@OldVipGrade,@NewVipGrade,GETDATE(),'','自动，零售订单：'+@retailOrderID)");

                // These two commands are not wrapped in using blocks; each is disposed right after
                // it executes.
                DbCommand cmdGradeChange = db.GetSqlStringCommand(sb.ToString());
                db.AddInParameter(cmdGradeChange, "Vip", DbType.AnsiString, strVip);
                db.AddInParameter(cmdGradeChange, "OldVipGrade", DbType.AnsiString, oldVipGrade);
                db.AddInParameter(cmdGradeChange, "NewVipGrade", DbType.AnsiString, newVipGrade);
                db.AddInParameter(cmdGradeChange, "retailOrderID", DbType.AnsiString, retailOrderID);
                cmdGradeChange.Connection = conn;
                cmdGradeChange.Transaction = tran;
                cmdGradeChange.ExecuteNonQuery();
                cmdGradeChange.Dispose();

                sb.Clear();
                // The customer ID goes into ClientHost, the VIP code into Remark, 'Delivery' into
                // F1 and the order ID into F2.
                sb.AppendLine("INSERT SysLog (LogTime ,ClientHost ,UserNo ,ModuleName ,Action ,Remark ,F1 ,F2)");
                sb.AppendLine("VALUES(GETDATE(),@Customer_ID,@UserNo,'销售','VIP升级',@Log,'Delivery',@retailOrderID)");

                DbCommand cmdLog = db.GetSqlStringCommand(sb.ToString());
                db.AddInParameter(cmdLog, "Customer_ID", DbType.AnsiString, customer_ID);
                db.AddInParameter(cmdLog, "UserNo", DbType.AnsiString, userNo);
                db.AddInParameter(cmdLog, "Log", DbType.AnsiString, strVip);
                db.AddInParameter(cmdLog, "retailOrderID", DbType.AnsiString, retailOrderID);
                cmdLog.Connection = conn;
                cmdLog.Transaction = tran;
                cmdLog.ExecuteNonQuery();
                cmdLog.Dispose();
            }

        }
        /// <summary> 得到商城订单的条码明细
        /// 
        /// </summary>
        /// <param name="EOrderID">商城订单</param>
        /// <returns></returns>
        public DataTable GetBarCodeInfoByEOrderID(string EOrderID)
        {
            // Returns the goods lines of every retail order carrying this EOrderID, with barcode,
            // quantity, EOrderGoodsID and WebBarcodeNum. The table is empty when no order matches,
            // and the value is parameterized rather than spliced into the SQL.
            Database db = DatabaseService.NewDatabase();
            try
            {
                using (DbConnection connection = db.CreateConnection())
                {
                    connection.Open();
                    DbCommand cmd;

                    sb.Length = 0;
                    sb.AppendLine("SELECT a.EOrderID,b.BarCode,b.Quantity,B.EOrderGoodsID,B.WebBarcodeNum ");
                    sb.AppendLine("FROM KS2_RetailOrder a");
                    sb.AppendLine("INNER JOIN KS2_RetailOrderGoods b ON a.RetailOrderID=b.RetailOrderID");
                    sb.AppendLine(" WHERE a.EOrderID=@EOrderID ");
                    DataTable dt;
                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        db.AddInParameter(cmd, "EOrderID", DbType.AnsiString, EOrderID);
                        cmd.Connection = connection;
                        dt = db.ExecuteDataSet(cmd).Tables[0];
                    }

                    // Returning inside the using block still disposes the connection.
                    return dt;
                }
            }
            catch (Exception e)
            {
                Log.Instance.SaveLog("KS2_RetailOrderDelivery(GetBarCodeInfoByEOrderID)", e, sb.ToString());
                throw e;
            }
        }

        /// <summary>
        /// 通过零售订单号获取商城订单明细ID（逗号分隔）
        /// </summary>
        /// <param name="RetailOrderID">零售订单号</param>
        /// <returns></returns>
        public string GetEOrderGoodsIDByRetailOrderID(string RetailOrderID)
        {
            Database db = DatabaseService.NewDatabase();

            // Collects the distinct EOrderGoodsID values as a comma-separated string: rows 101 and
            // 102 give "101,102", and no rows give an empty string.
            StringBuilder result = new StringBuilder();

            try
            {
                using (DbConnection connection = db.CreateConnection())
                {
                    connection.Open();
                    DbCommand cmd;

                    sb.Length = 0;
                    sb.AppendLine("SELECT DISTINCT a.EOrderGoodsID");
                    sb.AppendLine("FROM KS2_RetailOrderGoods a");
                    sb.AppendLine("WHERE a.RetailOrderID = @RetailOrderID");
                    DataTable dt;
                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, RetailOrderID);
                        cmd.Connection = connection;
                        dt = db.ExecuteDataSet(cmd).Tables[0];
                    }

                    foreach (DataRow dr in dt.Rows)
                    {
                        // A comma is written before every value except the first, so the string
                        // never starts or ends with one unless a value is empty.
                        if (result.Length > 0)
                        {
                            result.Append(",");
                        }
                        // Append(object) writes DBNull as an empty string, so a null ID leaves an
                        // empty entry between commas.
                        result.Append(dr["EOrderGoodsID"]);
                    }

                    return result.ToString();
                }
            }
            catch (Exception e)
            {
                Log.Instance.SaveLog("KS2_RetailOrderDelivery(GetBarCodeInfoByEOrderID)", e, sb.ToString());
                throw e;
            }
        }

         /// <summary>
         /// Forwards to the three-argument overload with isSplit set to true.
         /// </summary>
         public string GetEOrderGoodsIDByRetailOrderID(string RetailOrderID, string EOrderID)
         {
             return GetEOrderGoodsIDByRetailOrderID(RetailOrderID, EOrderID, true);
         }

        /// <summary>
        /// Forwards to the four-argument overload, passing false as its last argument.
        /// </summary>
        public string GetEOrderGoodsIDByRetailOrderID(string RetailOrderID, string EOrderID, bool isSplit)
        {
            return GetEOrderGoodsIDByRetailOrderID(RetailOrderID, EOrderID, isSplit, false);
        }
        

    }
}
