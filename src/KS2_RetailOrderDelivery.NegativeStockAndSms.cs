/*
 * Finds goods that would go short of stock, and queues or sends delivery text messages. The two
 * shortage methods follow the same path: collect the requested quantities into a temp table with
 * one row per goods, colour, length and size, and drop main items of goods groups. They then build
 * a distinct goods list to narrow the stock procedures, turn the stock they return into per-size
 * rows, and join both sides to keep only the short rows. One StringBuilder is passed through each
 * step and helper, so every query clears it before appending. All commands run on the caller's
 * open connection, which holds the temp tables between calls.
 */
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Torvoza.Fgs.DAL;
using Torvoza.Common.Dal;
using System;
using System.Text;
using System.Data;
using System.Data.Common;

namespace Torvoza.Kingshop.NewDal
{
    public partial class KS2_RetailOrderDelivery
    {


        /// <summary>
        /// Reads the sorted quantities for the sortings listed in tbSortingID within one warehouse
        /// and compares them with that warehouse's stock. It returns the rows that fail the check
        /// chosen by stockControlMode. Mode 1 uses usable stock that counts held orders, and any
        /// other value uses recalculated warehouse stock. Columns are Goods_No, ColorID, Long,
        /// Size, ImportQty, CurrentQty, Goods_Name and Color.
        /// </summary>
        private DataTable GetNegativeStockGoods(Database db, DbConnection conn, ref StringBuilder sb, string tbSortingID, string warehouse_no, int stockControlMode)
        {
            DataTable dtNegateStockGoods;
            // Filled by p_GetColDataFromSize below. It ends up with one row per goods, colour,
            // length and size, and every later join in this method reads it.
            string tbSortingQty = DatabaseService.NewTempTableName();
            string tbGoodsNo;
            string tbSortingSizeData = DatabaseService.NewTempTableName();
            // The builder is shared with the helpers and with the caller, so it is cleared before
            // the first query is built.
            sb.Clear();

            sb.AppendLine("SELECT A.Goods_No");
            sb.AppendLine("     , B.ColorID");
            sb.AppendLine("     , B.Long");
            // Sums each size column S1..Sn across the sorting details, giving one row per goods,
            // colour and length. The field count comes from intSizeCount.
            sb.AppendLine("     , " + SizeField.GetSizeSinglSumField(intSizeCount, "B.", ""));
            // SELECT INTO creates the temp table, so its name must not exist yet. NewTempTableName
            // gives a fresh name on each call.
            sb.AppendLine("  INTO [" + tbSortingSizeData + "]");
            sb.AppendLine("  FROM Sorting TA WITH(NOLOCK)");
            sb.AppendLine(" INNER JOIN SortingGoods A WITH(NOLOCK) ON TA.SortingID = A.SortingID");
            sb.AppendLine(" INNER JOIN SortingDetail B WITH(NOLOCK) ON A.SortingGoodsID = B.SortingGoodsID");
            sb.AppendLine(" INNER JOIN Goods C WITH(NOLOCK) ON A.Goods_No = C.Goods_no");
            // Only sortings named in the caller's table and stored under the given warehouse
            // count. Table names are joined into the text, while the warehouse number goes in as a
            // parameter.
            sb.AppendLine(" WHERE EXISTS(SELECT 1 FROM [" + tbSortingID + "] CA WHERE TA.SortingID = CA.SortingID)");
            sb.AppendLine("   AND TA.Warehouse_No = @Warehouse_No");
            sb.AppendLine(" GROUP BY A.Goods_No, B.ColorID, B.Long");

            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                db.AddInParameter(cmd, "Warehouse_No", DbType.AnsiString, warehouse_no);
                cmd.Connection = conn;
                Tool.ExecuteNonQueryForLog(cmd);
            }

            // Turns the per-size columns into one row per size in tbSortingQty, which the
            // later joins use on Goods_No, ColorID, Long and Size.
            using (DbCommand cmd = db.GetStoredProcCommand("p_GetColDataFromSize"))
            {
                cmd.Connection = conn;
                db.AddInParameter(cmd, "RowTable", DbType.AnsiString, tbSortingSizeData);
                db.AddInParameter(cmd, "ColTable", DbType.AnsiString, tbSortingQty);
                Tool.ExecuteNonQueryForLog(cmd);
            }

            // The index key is the same four columns that the later stock joins match on.
            Tool.CreateClusteredIndex(db, conn, sb, tbSortingQty, "IX_Goods_No", "Goods_No,ColorID,Long,Size");

            sb.Length = 0;
            // OBJECT_ID returns NULL when no user table with this name exists. The group clean-up
            // below runs only when the converted id is positive.
            sb.AppendLine("SELECT OBJECT_ID('KS2_GoodsGroup',N'U') AS ID");

            bool isGoodsGroupExists;
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                isGoodsGroupExists = ConvertService.ConvertToInt(cmd.ExecuteScalar()) > 0;
            }

            // Rows that match a group's main goods, colour, length and size are taken out of the
            // check, so they never show up as short.
            if (isGoodsGroupExists)
            {
                sb.Length = 0;
                sb.AppendLine("DELETE FROM [" + tbSortingQty + "]");
                sb.AppendLine(" WHERE EXISTS(SELECT 1");
                sb.AppendLine("                FROM KS2_GoodsGroup CA");
                sb.AppendLine("               WHERE [" + tbSortingQty + "].Goods_No = CA.MainGoodsNo");
                sb.AppendLine("                 AND [" + tbSortingQty + "].ColorID = CA.MainColorID");
                sb.AppendLine("                 AND [" + tbSortingQty + "].Long = CA.MainLong");
                sb.AppendLine("                 AND [" + tbSortingQty + "].Size = CA.MainSize");
                sb.AppendLine("             )");

                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    Tool.ExecuteNonQueryForLog(cmd);
                }
            }

            // A distinct goods list built from what is left after the group deletion. It limits
            // the stock procedures to the goods this sorting touches.
            tbGoodsNo = DatabaseService.NewTempTableName();

            sb.Length = 0;
            sb.AppendLine("SELECT DISTINCT A.Goods_No");
            sb.AppendLine("  INTO [" + tbGoodsNo + "]");
            sb.AppendLine("  FROM [" + tbSortingQty + "] A");
            sb.AppendLine(" WHERE 1 = 1");

            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                Tool.ExecuteNonQueryForLog(cmd);
            }

            Tool.CreateClusteredIndex(db, conn, sb, tbGoodsNo, "IX_Goods_No", "Goods_No");

            // Mode 1 checks usable stock that already has held orders taken off. Any other mode
            // checks recalculated on-hand stock against the sorted quantity.
            if (stockControlMode == 1)
            {
                string tbWarehouseStockUsable = DatabaseService.NewTempTableName();
                string tbWarehouseStockUsablTemp = DatabaseService.NewTempTableName();
                string tbRetailOrder = DatabaseService.NewTempTableName();
                // When this option is on, an explicit set of orders that hold stock is built and
                // passed to p_GetUsableStock. When it is off, that parameter is not sent at all.
                bool isUnExcludleAllOrder = ConvertService.ConvertToBool(OptionsSetNet.GetOptionDataByName("KS_isUnExcludleAllOrder"));
                if (isUnExcludleAllOrder)
                {
                    sb.Length = 0;
                    // An order has one status, so the two halves below cannot return the same
                    // RetailOrderID, and UNION ALL adds no duplicates. Both halves leave out
                    // merged and split orders.
                    sb.AppendLine(" SELECT DISTINCT a.RetailOrderID");
                    sb.AppendLine(" INTO [" + tbRetailOrder + "]");
                    sb.AppendLine(" FROM KS2_RetailOrder A");
                    sb.AppendLine(" WHERE A.OrderStatusID IN (2,3) AND A.OperatorStatusID = 0");
                    sb.AppendLine("  AND ISNULL(A.IsMerge,0) = 0 AND ISNULL(A.IsSplit,0) = 0 ");
                    sb.AppendLine(" UNION ALL ");
                    sb.AppendLine(" SELECT DISTINCT a.RetailOrderID ");
                    sb.AppendLine(" FROM KS2_RetailOrder A ");
                    sb.AppendLine(" WHERE A.OrderStatusID = 1 AND A.OperatorStatusID = 0 ");
                    sb.AppendLine("  AND ISNULL(A.IsMerge,0) = 0 AND ISNULL(A.IsSplit,0) = 0 ");
                    // Orders with status 1 count only for customers whose
                    // KS2_NotPayOrderOccupyStock option is 'TRUE' or '1'.
                    sb.AppendLine("  AND EXISTS(SELECT 1 FROM KS2_Options CA WHERE CA.KSCustomer_ID=A.KSCustomer_ID AND CA.[Key]='KS2_NotPayOrderOccupyStock' AND (CA.[Data]='TRUE' OR CA.[Data]='1')) ");

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        Tool.ExecuteNonQueryForLog(cmd);
                    }

                    Tool.CreateClusteredIndex(db, conn, sb, tbRetailOrder, "RetailOrderID");
                }

                using (DbCommand cmd = db.GetStoredProcCommand("p_GetUsableStock"))
                {
                    cmd.Connection = conn;
                    db.AddInParameter(cmd, "Warehouse_No", DbType.AnsiString, warehouse_no);
                    // Only the goods table narrows the call here. The warehouse table and the
                    // single goods number are passed empty, and the result goes into
                    // tbWarehouseStockUsablTemp.
                    db.AddInParameter(cmd, "WarehouseTable", DbType.AnsiString, string.Empty);
                    db.AddInParameter(cmd, "Goods_No", DbType.AnsiString, "");
                    db.AddInParameter(cmd, "GoodsTable", DbType.AnsiString, tbGoodsNo);
                    db.AddInParameter(cmd, "DataTable", DbType.AnsiString, tbWarehouseStockUsablTemp);
                    db.AddInParameter(cmd, "IsTotal", DbType.Boolean, false);
                    if (isUnExcludleAllOrder)
                    {
                        db.AddInParameter(cmd, "RetailOrderTable", DbType.AnsiString, tbRetailOrder);
                    }
                    Tool.ExecuteNonQueryForLog(cmd);
                }

                // Turns the usable stock from size columns into one row per size, so it can be
                // joined on Size the same way as tbSortingQty.
                using (DbCommand cmd = db.GetStoredProcCommand("p_GetColDataFromSize"))
                {
                    cmd.Connection = conn;
                    db.AddInParameter(cmd, "RowTable", DbType.AnsiString, tbWarehouseStockUsablTemp);
                    db.AddInParameter(cmd, "ColTable", DbType.AnsiString, tbWarehouseStockUsable);
                    db.AddInParameter(cmd, "IsDelNull", DbType.Boolean, 0);
                    Tool.ExecuteNonQueryForLog(cmd);
                }

                sb.Length = 0;
                sb.AppendLine("SELECT A.Goods_No");
                sb.AppendLine("     , A.ColorID");
                sb.AppendLine("     , A.Long");
                sb.AppendLine("     , A.Size");
                // ImportQty is usable stock plus the quantity being sorted. For example, usable -2
                // and sorted 5 give ImportQty 3 and CurrentQty 5. ISNULL makes a missing stock row
                // count as 0.
                sb.AppendLine("     , SUM(ISNULL(B.Quantity,0)) + SUM(ISNULL(A.Quantity,0)) ImportQty");
                sb.AppendLine("     , SUM(ISNULL(A.Quantity,0)) CurrentQty");
                sb.AppendLine("     , (SELECT TOP(1) CA.Goods_Name FROM Goods CA WHERE CA.Goods_No = A.Goods_No) AS Goods_Name");
                sb.AppendLine("     , (SELECT TOP(1) CA.Color FROM DictColor CA WHERE CA.ColorID = A.ColorID) AS Color");
                sb.AppendLine("  FROM [" + tbSortingQty + "] A");
                sb.AppendLine("  LEFT JOIN [" + tbWarehouseStockUsable + "] B ON A.Goods_No = B.Goods_No");
                sb.AppendLine("                 AND A.ColorID = B.ColorId");
                sb.AppendLine("                 AND A.Long = B.Long");
                sb.AppendLine("                 AND A.Size = B.Size");
                sb.AppendLine(" WHERE 1 = 1");
                sb.AppendLine(" GROUP BY A.Goods_No, A.ColorID, A.Long, A.Size");
                // A row is reported only when usable stock is already below zero, whatever the
                // sorted quantity is. A goods with no stock row sums to 0 and is not reported.
                sb.AppendLine(" HAVING SUM(ISNULL(B.Quantity,0)) < 0");

                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    dtNegateStockGoods = db.ExecuteDataSet(cmd).Tables[0];
                }
            }
            else
            {
                // GetWarehouseStock recalculates stock up to today for the listed goods and
                // returns a per-size table with the same key as tbSortingQty.
                string tbWarehouseStockUsable = GetWarehouseStock(db, conn, ref sb, warehouse_no, tbGoodsNo);

                sb.Length = 0;
                sb.AppendLine("SELECT A.Goods_No");
                sb.AppendLine("     , A.ColorID");
                sb.AppendLine("     , A.Long");
                sb.AppendLine("     , A.Size");
                // Here ImportQty is the stock alone, with no sum over groups, because each key has
                // one row on both sides.
                sb.AppendLine("     , ISNULL(B.Quantity,0) ImportQty");
                sb.AppendLine("     , A.Quantity CurrentQty");
                sb.AppendLine("     , (SELECT TOP(1) CA.Goods_Name FROM Goods CA WHERE CA.Goods_No = A.Goods_No) AS Goods_Name");
                sb.AppendLine("     , (SELECT TOP(1) CA.Color FROM DictColor CA WHERE CA.ColorID = A.ColorID) AS Color");
                sb.AppendLine("  FROM [" + tbSortingQty + "] A");
                sb.AppendLine("  LEFT JOIN [" + tbWarehouseStockUsable + "] B ON A.Goods_No = B.Goods_No");
                sb.AppendLine("                 AND A.ColorID = B.ColorId");
                sb.AppendLine("                 AND A.Long = B.Long");
                sb.AppendLine("                 AND A.Size = B.Size");
                // A row counts as short when the sorted quantity is larger than stock. For
                // example, sorted 5 against stock 3 is reported, and sorted 3 against stock 3 is
                // not. Goods with no stock row are compared with 0.
                sb.AppendLine(" WHERE A.Quantity > ISNULL(B.Quantity,0)");

                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    dtNegateStockGoods = db.ExecuteDataSet(cmd).Tables[0];
                }
            }
            // Both branches assign the table, and it may have no rows when nothing is short.
            return dtNegateStockGoods;
        }

        /// <summary>
        /// Works like GetNegativeStockGoods, but for the goods on the retail orders listed in
        /// tbRetailOrder. Stock is taken from one customer rather than a warehouse, and the method
        /// returns rows whose customer usable stock is below zero. Columns are Goods_No, ColorID,
        /// Long, Size, ImportQty, CurrentQty, Goods_Name and Color.
        /// </summary>
        private DataTable GetNegativeCustomerStockGoods(Database db, DbConnection conn, ref StringBuilder sb, string tbRetailOrder, string customer_id)
        {
            DataTable dtNegateStockGoods;

            // Holds the order quantities summed across all listed orders, one row per goods,
            // colour, length and size.
            string tbOrderGoods = DatabaseService.NewTempTableName();
            sb.Clear();
            sb.AppendLine("SELECT A.Goods_No");
            sb.AppendLine("     , A.ColorID");
            sb.AppendLine("     , A.Long");
            sb.AppendLine("     , A.Size");
            sb.AppendLine("     , SUM(A.Quantity) AS Quantity");
            sb.AppendLine("  INTO [" + tbOrderGoods + "]");
            sb.AppendLine("  FROM KS2_RetailOrderGoods A WITH(NOLOCK)");
            sb.AppendLine("  INNER JOIN KS2_RetailOrder B WITH(NOLOCK) ON A.RetailOrderID=B.RetailOrderID");
            sb.AppendLine(" INNER JOIN Goods C WITH(NOLOCK) ON A.Goods_No = C.Goods_no");
            // The left join keeps orders that have no option row. Their D.DATA is NULL, and NULL
            // IN ('1','TRUE') is never true, so such orders lose their lines that wait for seller
            // agreement.
            sb.AppendLine("     LEFT JOIN KS2_Options D ON B.KSCustomer_ID = D.KSCustomer_ID AND D.[KEY] = 'KS2_RefundGoodsCanSorting'");
            sb.AppendLine(" WHERE EXISTS(SELECT 1 FROM [" + tbRetailOrder + "] CA WHERE A.RetailOrderID = CA.RetailOrderID)");
            // Refunded lines are left out, and so are lines waiting for seller agreement, unless
            // KS2_RefundGoodsCanSorting is '1' or 'TRUE'. Platform 27 lines are always kept. The OR binds
            // outside the refund conditions but inside the outer parentheses, so the customer
            // filter still applies.
            sb.AppendLine(" AND (ISNULL(A.RefundStatus,'') <> 'SUCCESS'");
            sb.AppendLine(" AND (ISNULL(A.RefundStatus,'') <> 'WAIT_SELLER_AGREE' OR D.DATA IN ('1', 'TRUE'))  OR B.PlatformID=27)");
            // Only orders whose Customer_ID matches the argument are counted, even when
            // tbRetailOrder lists orders of other customers.
            sb.AppendLine("   AND B.Customer_ID = @Customer_ID");
            sb.AppendLine(" GROUP BY A.Goods_No, A.ColorID, A.Long,A.Size");

            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, customer_id);
                cmd.Connection = conn;
                Tool.ExecuteNonQueryForLog(cmd);
            }

            // Indexed on the same key that the final join with tbOrderUsable uses.
            Tool.CreateClusteredIndex(db, conn, sb, tbOrderGoods, "IX_Goods_No", "Goods_No,ColorID,Long,Size");

            sb.Length = 0;
            sb.AppendLine("SELECT OBJECT_ID('KS2_GoodsGroup',N'U') AS ID");

            bool isGoodsGroupExists;
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                isGoodsGroupExists = ConvertService.ConvertToInt(cmd.ExecuteScalar()) > 0;
            }

            // Same group clean-up as in GetNegativeStockGoods: main items of goods groups are not
            // checked.
            if (isGoodsGroupExists)
            {
                sb.Length = 0;
                sb.AppendLine("DELETE FROM [" + tbOrderGoods + "]");
                sb.AppendLine(" WHERE EXISTS(SELECT 1");
                sb.AppendLine("                FROM KS2_GoodsGroup CA");
                sb.AppendLine("               WHERE [" + tbOrderGoods + "].Goods_No = CA.MainGoodsNo");
                sb.AppendLine("                 AND [" + tbOrderGoods + "].ColorID = CA.MainColorID");
                sb.AppendLine("                 AND [" + tbOrderGoods + "].Long = CA.MainLong");
                sb.AppendLine("                 AND [" + tbOrderGoods + "].Size = CA.MainSize");
                sb.AppendLine("             )");

                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    Tool.ExecuteNonQueryForLog(cmd);
                }
            }

            // The distinct goods list limits either customer stock procedure to the goods on these
            // orders.
            string tbGoodsNo = DatabaseService.NewTempTableName();

            sb.Length = 0;
            sb.AppendLine("SELECT DISTINCT A.Goods_No");
            sb.AppendLine("  INTO [" + tbGoodsNo + "]");
            sb.AppendLine("  FROM [" + tbOrderGoods + "] A");
            sb.AppendLine(" WHERE 1 = 1");

            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                Tool.ExecuteNonQueryForLog(cmd);
            }

            Tool.CreateClusteredIndex(db, conn, sb, tbGoodsNo, "IX_Goods_No", "Goods_No");

            string tbOrderUsable = DatabaseService.NewTempTableName();
            string tbOrderUsableTemp = DatabaseService.NewTempTableName();
            // The orders that hold stock, built only when KS_isUnExcludleAllOrder is on.
            string tbOccupyStockOrder = DatabaseService.NewTempTableName();
            // Read here, but the order table it builds is passed only to
            // p_GetUsableStockByCustomer. The recalculation branch ignores it.
            bool isUnExcludleAllOrder = ConvertService.ConvertToBool(OptionsSetNet.GetOptionDataByName("KS_isUnExcludleAllOrder"));
            if (isUnExcludleAllOrder)
            {
                sb.Length = 0;
                sb.AppendLine(" SELECT DISTINCT a.RetailOrderID");
                sb.AppendLine(" INTO [" + tbOccupyStockOrder + "]");
                sb.AppendLine(" FROM KS2_RetailOrder A");
                sb.AppendLine(" WHERE A.OrderStatusID IN (2,3) AND A.OperatorStatusID = 0");
                sb.AppendLine("  AND ISNULL(A.IsMerge,0) = 0 AND ISNULL(A.IsSplit,0) = 0 ");
                sb.AppendLine(" UNION ALL ");
                sb.AppendLine(" SELECT DISTINCT a.RetailOrderID ");
                sb.AppendLine(" FROM KS2_RetailOrder A ");
                sb.AppendLine(" WHERE A.OrderStatusID = 1 AND A.OperatorStatusID = 0 ");
                sb.AppendLine("  AND ISNULL(A.IsMerge,0) = 0 AND ISNULL(A.IsSplit,0) = 0 ");
                sb.AppendLine("  AND EXISTS(SELECT 1 FROM KS2_Options CA WHERE CA.KSCustomer_ID=A.KSCustomer_ID AND CA.[Key]='KS2_NotPayOrderOccupyStock' AND (CA.[Data]='TRUE' OR CA.[Data]='1')) ");

                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    Tool.ExecuteNonQueryForLog(cmd);
                }

                Tool.CreateClusteredIndex(db, conn, sb, tbOccupyStockOrder, "RetailOrderID");
            }
            // The trimmed customer option picks the procedure. Only the exact text "0" chooses
            // full recalculation, and any other value, empty included, uses usable stock.
            string customerReCalcStockType = ChannelOptionsSet.GetCustomerOptionData(customer_id, "Cust_ReCalcStockType").Trim();
            if (customerReCalcStockType == "0")
            {
                using (DbCommand cmd = db.GetStoredProcCommand("p_ReCalcStockByCustomer"))
                {
                    cmd.Connection = conn;
                    db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, customer_id);
                    db.AddInParameter(cmd, "CustomerTable", DbType.AnsiString, string.Empty);
                    db.AddInParameter(cmd, "Goods_No", DbType.AnsiString, "");
                    db.AddInParameter(cmd, "GoodsTable", DbType.AnsiString, tbGoodsNo);
                    db.AddInParameter(cmd, "DataTable", DbType.AnsiString, tbOrderUsableTemp);
                    // The fixed wide start and end dates make the recalculation cover the whole
                    // stock history of these goods.
                    db.AddInParameter(cmd, "StartDate", DbType.AnsiString, "1900-01-01");
                    db.AddInParameter(cmd, "EndDate", DbType.AnsiString, "2100-01-01");
                    Tool.ExecuteNonQueryForLog(cmd);
                }
            }
            else
            {
                using (DbCommand cmd = db.GetStoredProcCommand("p_GetUsableStockByCustomer"))
                {
                    cmd.Connection = conn;
                    db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, customer_id);
                    db.AddInParameter(cmd, "CustomerTable", DbType.AnsiString, string.Empty);
                    db.AddInParameter(cmd, "Goods_No", DbType.AnsiString, "");
                    db.AddInParameter(cmd, "GoodsTable", DbType.AnsiString, tbGoodsNo);
                    db.AddInParameter(cmd, "DataTable", DbType.AnsiString, tbOrderUsableTemp);
                    if (isUnExcludleAllOrder)
                    {
                        db.AddInParameter(cmd, "RetailOrderTable", DbType.AnsiString, tbOccupyStockOrder);
                    }
                    Tool.ExecuteNonQueryForLog(cmd);
                }
            }

            // Both branches write tbOrderUsableTemp in size columns, and this call turns it into
            // per-size rows in tbOrderUsable for the join below.
            using (DbCommand cmd = db.GetStoredProcCommand("p_GetColDataFromSize"))
            {
                cmd.Connection = conn;
                db.AddInParameter(cmd, "RowTable", DbType.AnsiString, tbOrderUsableTemp);
                db.AddInParameter(cmd, "ColTable", DbType.AnsiString, tbOrderUsable);
                db.AddInParameter(cmd, "IsDelNull", DbType.Boolean, 0);
                Tool.ExecuteNonQueryForLog(cmd);
            }

            sb.Length = 0;
            sb.AppendLine("SELECT A.Goods_No");
            sb.AppendLine("     , A.ColorID");
            sb.AppendLine("     , A.Long");
            sb.AppendLine("     , A.Size");
            // As in warehouse mode 1, ImportQty is usable stock plus the ordered quantity. For
            // example, usable -1 and ordered 4 give ImportQty 3.
            sb.AppendLine("     , SUM(ISNULL(B.Quantity,0)) + SUM(ISNULL(A.Quantity,0)) ImportQty");
            sb.AppendLine("     , SUM(ISNULL(A.Quantity,0)) CurrentQty");
            sb.AppendLine("     , (SELECT TOP(1) CA.Goods_Name FROM Goods CA WHERE CA.Goods_No = A.Goods_No) AS Goods_Name");
            sb.AppendLine("     , (SELECT TOP(1) CA.Color FROM DictColor CA WHERE CA.ColorID = A.ColorID) AS Color");
            sb.AppendLine("  FROM [" + tbOrderGoods + "] A");
            sb.AppendLine("  LEFT JOIN [" + tbOrderUsable + "] B ON A.Goods_No = B.Goods_No");
            sb.AppendLine("                 AND A.ColorID = B.ColorId");
            sb.AppendLine("                 AND A.Long = B.Long");
            sb.AppendLine("                 AND A.Size = B.Size");
            sb.AppendLine(" WHERE 1 = 1");
            sb.AppendLine(" GROUP BY A.Goods_No, A.ColorID, A.Long, A.Size");
            // Only keys whose customer usable stock is below zero are returned. Keys with no stock
            // row count as 0 and are not returned.
            sb.AppendLine(" HAVING SUM(ISNULL(B.Quantity,0)) < 0");

            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                dtNegateStockGoods = db.ExecuteDataSet(cmd).Tables[0];
            }
            return dtNegateStockGoods;
        }

        /// <summary>
        /// Recalculates the warehouse stock for the goods in tbGoodsNo up to today. It returns the
        /// name of a temp table indexed on Goods_No, ColorID, Long and Size, with one row per size.
        /// </summary>
        private string GetWarehouseStock(Database db, DbConnection conn, ref StringBuilder sb, string warehouse_No, string tbGoodsNo)
        {
            string tbWarehouseUsable = DatabaseService.NewTempTableName();
            string tbWarehouseUsableTemp = DatabaseService.NewTempTableName();
            // DateTime.MinValue as the start makes ReCalcStockByWarehouse leave out StartDate, and
            // the end is today's date. The warehouse table and the single goods number are empty,
            // so tbGoodsNo alone narrows the goods.
            string tbStock = ReCalcStockByWarehouse(db, conn, string.Empty, warehouse_No, tbGoodsNo, string.Empty, DateTime.MinValue, DateTime.Today);

            sb.Clear();
            // Sums each size column of the recalculated stock per goods, colour and length before
            // the pivot to rows.
            sb.AppendLine("SELECT A.Goods_No,A.ColorID,A.Long");
            sb.AppendLine(" ," + SizeField.GetSizeSinglSumField(intSizeCount, "A.", ""));
            sb.AppendLine("  INTO [" + tbWarehouseUsableTemp + "]");
            sb.AppendLine("  FROM [" + tbStock + "] A");
            // The inner join drops stock rows whose goods number has no Goods record.
            sb.AppendLine(" INNER JOIN Goods C WITH(NOLOCK) ON A.Goods_No = C.Goods_no");
            sb.AppendLine(" GROUP BY A.Goods_No,A.ColorID,A.Long");
            sb.AppendLine(" ORDER BY A.Goods_No,A.ColorID,A.Long");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();
            }

            using (DbCommand cmd = db.GetStoredProcCommand("p_GetColDataFromSize"))
            {
                cmd.Connection = conn;
                db.AddInParameter(cmd, "RowTable", DbType.AnsiString, tbWarehouseUsableTemp);
                db.AddInParameter(cmd, "ColTable", DbType.AnsiString, tbWarehouseUsable);
                Tool.ExecuteNonQueryForLog(cmd);
            }

            // The clustered index matches the four-column key that GetNegativeStockGoods joins on.
            Tool.CreateClusteredIndex(db, conn, sb, tbWarehouseUsable, "IX_Goods_No", "Goods_No,ColorID,Long,Size");
            return tbWarehouseUsable;
        }

        /// <summary>
        /// Runs p_ReCalcStockByWarehouse into a new temp table and returns that table's name. The
        /// caller must read the table on the same connection.
        /// </summary>
        private string ReCalcStockByWarehouse(Database db, DbConnection conn, string warehouseTable, string warehouse_No, string goodsTable, string goods_No, DateTime startDate, DateTime endDate)
        {
            string dataTable = DatabaseService.NewTempTableName();
            using (DbCommand cmd = db.GetStoredProcCommand("p_ReCalcStockByWarehouse"))
            {
                db.AddInParameter(cmd, "DataTable", DbType.AnsiString, dataTable);
                // WarehouseTable is sent only when it is not null or empty, while Warehouse_No is
                // always sent.
                if (!string.IsNullOrEmpty(warehouseTable)) db.AddInParameter(cmd, "WarehouseTable", DbType.AnsiString, warehouseTable);
                db.AddInParameter(cmd, "Warehouse_No", DbType.AnsiString, warehouse_No);
                db.AddInParameter(cmd, "GoodsTable", DbType.AnsiString, goodsTable);
                db.AddInParameter(cmd, "Goods_No", DbType.AnsiString, goods_No);
                // StartDate is sent only for a real date, as "yyyy-MM-dd". With DateTime.MinValue
                // or DateTime.MaxValue the parameter is left out.
                if (startDate != DateTime.MinValue && startDate != DateTime.MaxValue) db.AddInParameter(cmd, "StartDate", DbType.AnsiString, startDate.ToString("yyyy-MM-dd"));
                db.AddInParameter(cmd, "EndDate", DbType.AnsiString, endDate.ToString("yyyy-MM-dd"));
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();
            }
            return dataTable;
        }
        /// <summary>
        /// 插入短信发送列表
        /// </summary>
        public void InsertSendMessage(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, DataTable dtSend, string userNo)
        {
            // Each row of dtSend needs the columns isSend, Content, EOrderID and ReceiverName.
            // Unlike SendMessage, rows are not filtered on ReceiverMobile.
            foreach (DataRow dr in dtSend.Rows)
            {
                // Rows whose isSend does not convert to true are skipped, and nothing is inserted
                // for them.
                bool isSend = ConvertService.ConvertToBool(dr["isSend"].ToString());
                if (!isSend)
                {
                    continue;
                }

                sb.Length = 0;
                // A new GUID becomes the Message ID of each inserted row.
                sb.AppendLine(@"declare @id varchar(50)");
                sb.AppendLine(@"SET @id=NEWID()");
                sb.AppendLine(@"INSERT Message(ID");
                sb.AppendLine(@"          ,SendTime,MsgType,SendUser,MsgText,ModuleID");
                sb.AppendLine(@"          ,BillPrimaryKey,BillNo,GroupMsg ");
                sb.AppendLine(@")");
                sb.AppendLine(@"values(");
                // Both bracketed placeholders in Content are swapped in SQL for the order number
                // and receiver name. This is the same substitution that SendMessage does in C#.
                sb.AppendLine(@"@id,getDate(),'普通',@SendUser,replace(replace(@Content,'[线上订单号]',@EOrderID),'[收货人姓名]',@ReceiverName),''");
                sb.AppendLine(@",'','',0");
                sb.AppendLine(@")");

                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    // A null userNo is stored as an empty string.
                    db.AddInParameter(cmd, "SendUser", DbType.String, userNo ?? string.Empty);
                    db.AddInParameter(cmd, "Content", DbType.String, dr["Content"].ToString());
                    db.AddInParameter(cmd, "EOrderID", DbType.String, dr["EOrderID"].ToString());
                    db.AddInParameter(cmd, "ReceiverName", DbType.String, dr["ReceiverName"].ToString());
                    cmd.Connection = conn;
                    // The insert joins the caller's transaction only when one is given. Otherwise
                    // it runs on the connection alone.
                    if (trans != null)
                    {
                        cmd.Transaction = trans;
                    }
                    Tool.ExecuteNonQueryForLog(cmd);
                }
            }
        }

        /// <summary>
        /// 发送出仓短信
        /// </summary>
        public void SendMessage(DataTable dtSend)
        {
            // Sends as the user "System".
            SendMessage(dtSend, "System");
        }

        /// <summary>
        /// Sends one text per row that has a mobile number and isSend true. Each send carries a log
        /// filter table built by GetLogDt. Rows also need Content, EOrderID, ReceiverName and
        /// KSCustomer_ID.
        /// </summary>
        public void SendMessage(DataTable dtSend, String userNo)
        {
            foreach (DataRow dr in dtSend.Rows)
            {
                string mobile = dr["ReceiverMobile"].ToString();
                bool isSend = ConvertService.ConvertToBool(dr["isSend"].ToString());
                // Rows with an empty ReceiverMobile, or with isSend not true, are skipped.
                if (string.IsNullOrEmpty(mobile) || !isSend)
                {
                    continue;
                }

                // Fills the two bracketed placeholders in Content with the order number and the
                // receiver name.
                string msg = dr["Content"].ToString().Replace("[线上订单号]", dr["EOrderID"].ToString());
                msg = msg.Replace("[收货人姓名]", dr["ReceiverName"].ToString());

                // The mobile number is logged as the "Vip" filter and the receiver name as
                // "VipName".
                Torvoza.Sms.SmsUtils.SendMessage(mobile, msg, GetLogDt(userNo, mobile, dr["ReceiverName"].ToString(), "自动", ConvertService.ConvertToString(dr["KSCustomer_ID"])));
            }
        }

        /// <summary>
        /// Builds a filter table of ID and Data pairs for the SMS log: one row each for user,
        /// mobile, receiver name, SMS type and customer. Blank values add no row.
        /// </summary>
        private static DataTable GetLogDt(String user, string vipNo, string vipName, string SMStype, string customer_ID)
        {
            DataTable dtLog = new DataTable();
            dtLog.Columns.Add("ID", typeof(String));
            dtLog.Columns.Add("Data", typeof(String));
            dtLog.Columns.Add("CompareType", typeof(Int32));
            dtLog.Columns.Add("Manual_ID", typeof(String));

            AddFilter("User", user, dtLog);
            AddFilter("Vip", vipNo, dtLog);
            AddFilter("VipName", vipName, dtLog);
            AddFilter("SmsType", SMStype, dtLog);
            AddFilter("Customer_ID", customer_ID, dtLog);
            return dtLog;
        }
        /// <summary>
        /// Adds one ID and Data row to dtFilter, unless the value converts to null, empty or
        /// whitespace.
        /// </summary>
        private static void AddFilter(String id, object data, DataTable dtFilter)
        {
            if (string.IsNullOrWhiteSpace(ConvertService.ConvertToString(data))) return;

            DataRow drFilter = dtFilter.NewRow();
            // The row is added first and filled after, so it is in the table even though its
            // fields are set later.
            dtFilter.Rows.Add(drFilter);
            drFilter["ID"] = id;
            drFilter["Data"] = data;
        }
        /// <summary>
        /// 尺码行列转行
        /// </summary>
        public string SizeColToRow(Database db, DbConnection conn, DbTransaction tran, string sizeDataTable)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                DbCommand cmd;
                String sizeFieldName = "";
                Int32 sizeCount = Common.Dal.Commons.GetSizeCount();
                String sizeColumns = Common.Dal.Commons.GetListSizeString(sizeCount, "C.", false);
                String tbRet = DatabaseService.NewTempTableName();

                sb.Length = 0;
                // TOP 0 over this cross join copies only the column names and types into tbRet,
                // with no rows. RetailOrderID comes from KS2_RetailOrder and the size columns come
                // from StockDetail.
                sb.AppendLine(@"SELECT TOP 0 RetailOrderID,B.Goods_No,C.ColorID,C.Long,");
                sb.AppendLine(@" " + sizeColumns);
                sb.AppendLine(@" INTO [" + tbRet + "]");
                sb.AppendLine(@" FROM Stock B, StockDetail C,KS2_RetailOrder");

                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    if (tran != null)
                    {
                        cmd.Transaction = tran;
                    }
                    Tool.ExecuteNonQueryForLog(cmd);
                }

                // Size fields run from S1 to S{sizeCount}. vGoodsSize maps each goods and size to
                // its field name, so sizes with no mapping are dropped.
                for (Int32 i = 1; i <= sizeCount; i++)
                {
                    // For example, with sizeCount 3 the loop runs three inserts into S1, S2 and
                    // S3. A row whose size maps to S2 becomes one tbRet row with only S2 set, and
                    // its other size columns stay NULL.
                    sizeFieldName = "S" + i.ToString();

                    sb.Length = 0;
                    sb.AppendLine(@"INSERT INTO [" + tbRet + "] (RetailOrderID,Goods_No, ColorID, Long, [" + sizeFieldName + "])");
                    sb.AppendLine(@" SELECT A.RetailOrderID,A.Goods_No, A.ColorID, A.Long, A.Quantity");
                    sb.AppendLine(@" FROM [" + sizeDataTable + "] A INNER JOIN vGoodsSize B ON A.Goods_No = B.Goods_No AND A.Size = B.Size");
                    sb.AppendLine(@" WHERE B.FieldName = @SizeField");

                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        db.AddInParameter(cmd, "SizeField", DbType.AnsiString, sizeFieldName);
                        cmd.Connection = conn;
                        if (tran != null)
                        {
                            cmd.Transaction = tran;
                        }
                        Tool.ExecuteNonQueryForLog(cmd);
                    }
                }
                // Rows are not merged, so one goods, colour and length can have several rows in
                // tbRet, each with a different size column set.
                return tbRet;

            }
            catch (Exception err)
            {
                // Logs the method name, the error and the SQL last built in sb, then throws the
                // error again to the caller.
                Log.Instance.SaveLog("KS2_RetailOrderDelivery(SizeColToRow)", err, sb.ToString());
                throw err;
            }
        }
    }
}
