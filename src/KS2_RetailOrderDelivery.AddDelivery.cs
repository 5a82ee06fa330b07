/*
 * AddDelivery turns a batch of sorting records into delivery bills and posts everything that
 * follows from shipping them. It copies the caller's sorting IDs into a SQL table and snapshots
 * the matching Sorting, SortingGoods and SortingDetail rows. From those it stages delivery
 * headers, goods lines and size details, and for PlatformID 17 orders it can rebuild the lines
 * from box or carton contents. It also stages negative stock rows and works out delivery numbers,
 * all before any transaction starts. One transaction then checks order state and writes
 * deliveries, stock, order and sorting status, labels, logs, SMS rows, accounts, charges,
 * balances, occupy quantities, shop load-in, points, sharing and central tasks; after commit it
 * drops staging tables, runs the tasks and updates picking orders. The shared sb builder is
 * cleared and refilled for every statement, so on failure the log shows the last SQL built, and
 * retval carries the name of the stage that was running.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data;
using Torvoza.Common.Dal;
using Torvoza.Core;
using Torvoza.DataTableEx;
using Torvoza.Fgs.DAL;
using Torvoza.Kingshop.Commons;
using Torvoza.Kingshop.Dal.Picking;

namespace Torvoza.Kingshop.NewDal
{
    using Commons = Torvoza.Common.Dal.Commons;
    public partial class KS2_RetailOrderDelivery
    {
        /// <summary>
        /// Expects dsSortingID.Tables[0] to have SortingID, RetailOrderID and KSCustomer_ID
        /// columns, because the staging SQL indexes, joins and updates them. No exception reaches
        /// the caller. Every failure is caught and logged, and the method returns either "OK" or
        /// the current stage label followed by a retry suffix. A null Operator is sent to SQL as an
        /// empty string.
        /// </summary>
        public string AddDelivery(DataSet dsSortingID, string Operator)
        {
            // One command variable is reused by every using block below, and it is also handed to
            // GetMaxID and AddShopLoadInAndCheck.
            DbCommand cmd;
            Database db = DatabaseService.NewDatabase();
            DbConnection cn = null;
            // Stays null through all the staging work, so the catch block rolls back only when the
            // failure happens inside the transaction.
            DbTransaction tr = null;
            // Filled with the central task IDs created inside the transaction and run only after
            // commit. The same list is also passed to the sharing step, which may add to it.
            List<int> taskIds = new List<int>();
            // Holds the label of the stage now running. If an exception is thrown, this label
            // becomes the start of the return value, so the caller can see where processing
            // stopped.
            string retval = string.Empty;

            try
            {
                retval = "建立连接";

                // Every statement below runs on this single connection, including the staging
                // tables that later statements read by name.
                cn = db.CreateConnection();
                cn.Open();

                #region //建立缓存单表
                // Copies the caller's rows into a SQL table on cn. Its name is the key that ties
                // the batch together, and it is passed on to the point, shop load-in and picking
                // steps.
                string strSortingIDTempTable = DatabaseService.DataTableToSqlTmpTable(db, cn, dsSortingID.Tables[0]);
                // Setting Length to 0 and calling Clear() both empty the shared builder. One of
                // them must run before each new statement, or the old SQL would run again ahead of
                // the new SQL.
                sb.Length = 0;
                // Later joins and EXISTS filters use SortingID and RetailOrderID, so both get an
                // index.
                sb.AppendLine("CREATE CLUSTERED INDEX IX_SortingID ON [" + strSortingIDTempTable + "](SortingID);");
                sb.AppendLine("CREATE NONCLUSTERED INDEX IX_RetailOrderID ON [" + strSortingIDTempTable + "](RetailOrderID)");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = cn;
                    Tool.ExecuteNonQueryForLog(cmd);
                }

                #endregion


                #region 建立配货单表
                retval = "建立配货单临时表";
                string sortingTempTable;
                string sorting_sortingGoods_sortingDetailTempTable;
                string sorting_sortingGoodsTempTable;
                // Three staging tables hold the snapshot of the sortings: header, goods and size
                // detail.
                sortingTempTable = DatabaseService.NewTempTableName();
                sorting_sortingGoodsTempTable = DatabaseService.NewTempTableName();
                sorting_sortingGoods_sortingDetailTempTable = DatabaseService.NewTempTableName();

                #region 配货单主表
                sb.Clear();
                // WHERE 1=1 lets every condition start with AND. Only Sorting rows whose SortingID
                // is in the input batch are copied.
                sb.AppendLine("SELECT A.*");
                sb.AppendLine(" INTO [" + sortingTempTable + "]");
                sb.AppendLine(" FROM Sorting A");
                sb.AppendLine(" WHERE 1=1");
                sb.AppendLine(" AND EXISTS(SELECT 1 FROM [" + strSortingIDTempTable + "] CA WHERE CA.SortingID = A.SortingID) ");

                // Indexes on the columns used by the joins that follow: Customer_id for the
                // Customer join and SortingID for the goods join.
                sb.AppendLine("CREATE CLUSTERED INDEX IX_" + sortingTempTable + " ON [" + sortingTempTable + "](SortingID)");
                sb.AppendLine("CREATE INDEX IX_" + sortingTempTable + "_Customer_id ON [" + sortingTempTable + "](Customer_id)");
                sb.AppendLine("CREATE INDEX IX_" + sortingTempTable + "_Warehouse_No ON [" + sortingTempTable + "](Warehouse_No)");

                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = cn;
                    Tool.ExecuteNonQueryForLog(cmd);
                }
                #endregion

                #region 配货单商品表
                sb.Clear();
                sb.AppendLine("SELECT A.*");
                sb.AppendLine(" INTO [" + sorting_sortingGoodsTempTable + "]");
                sb.AppendLine(" FROM SortingGoods A");
                sb.AppendLine(" WHERE 1=1");
                // Goods are chosen by SortingID, like the header snapshot, so both cover the same
                // sortings.
                sb.AppendLine(" AND EXISTS(SELECT 1 FROM [" + strSortingIDTempTable + "] CA WHERE CA.SortingID = A.SortingID) ");

                sb.AppendLine("CREATE CLUSTERED INDEX IX_" + sorting_sortingGoodsTempTable + "_SortingGoodsID ON [" + sorting_sortingGoodsTempTable + "](SortingGoodsID)");
                sb.AppendLine("CREATE INDEX IX_" + sorting_sortingGoodsTempTable + "_SortingID ON [" + sorting_sortingGoodsTempTable + "](SortingID)");
                sb.AppendLine("CREATE INDEX IX_" + sorting_sortingGoodsTempTable + "_Goods_No ON [" + sorting_sortingGoodsTempTable + "](Goods_No)");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = cn;
                    Tool.ExecuteNonQueryForLog(cmd);
                }
                #endregion

                #region 配货单商品明细表
                sb.Clear();
                sb.AppendLine("SELECT A.*");
                sb.AppendLine(" INTO [" + sorting_sortingGoods_sortingDetailTempTable + "]");
                sb.AppendLine(" FROM SortingDetail A");
                sb.AppendLine(" WHERE 1=1");
                // Details are chosen through the goods snapshot's SortingGoodsID, so this
                // statement must run after the goods snapshot exists.
                sb.AppendLine(" AND EXISTS(SELECT 1 FROM [" + sorting_sortingGoodsTempTable + "] CA WHERE CA.SortingGoodsID = A.SortingGoodsID) ");

                sb.AppendLine("CREATE CLUSTERED INDEX IX_" + sorting_sortingGoods_sortingDetailTempTable + " ON [" + sorting_sortingGoods_sortingDetailTempTable + "](SortingGoodsID)");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = cn;
                    Tool.ExecuteNonQueryForLog(cmd);
                }
                #endregion

                #region 回写客户ID
                sb.Length = 0;
                // Fills KSCustomer_ID in the input table from KS2_RetailOrder, linked through the
                // live Sorting table. The update runs only when at least one row has it null or
                // empty, and then it rewrites the value on every row that joins.
                sb.AppendLine("IF EXISTS(SELECT 1 FROM [" + strSortingIDTempTable + "] CA WHERE ISNULL(CA.KSCustomer_ID,'')='' )");
                sb.AppendLine(" BEGIN");
                sb.AppendLine(" UPDATE A");
                sb.AppendLine(" SET A.KSCustomer_ID=kr.KSCustomer_ID");
                sb.AppendLine(" FROM [" + strSortingIDTempTable + "] A");
                sb.AppendLine(" INNER JOIN Sorting S on A.SortingID=S.SortingID");
                sb.AppendLine(" INNER JOIN KS2_RetailOrder kr on S.RetailOrderID=kr.RetailOrderID");
                sb.AppendLine(" END");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = cn;
                    Tool.ExecuteNonQueryForLog(cmd);
                }
                #endregion

                #endregion

                #region 建立出货单表
                retval = "生成出货单";
                string deliveryTempTable;
                string sorting_sortingGoods_sortingDetail_deliveryTempTable;
                string sorting_sortingGoods_deliveryTempTable;

                deliveryTempTable = DatabaseService.NewTempTableName();
                sorting_sortingGoods_deliveryTempTable = DatabaseService.NewTempTableName();
                sorting_sortingGoods_sortingDetail_deliveryTempTable = DatabaseService.NewTempTableName();

                #region 出货单主表
                // When the option KS_AutoRandomDeliveryID is "1", each header ID is text: 'D'
                // followed by 5 and 4 characters from two NEWID() calls, with the identity number
                // kept in RowID. Otherwise ID is simply the identity, so three new headers get IDs
                // 1, 2 and 3.
                bool isAutoRandomDeliveryID = Generic.GetOptions("KS_AutoRandomDeliveryID").Trim() == "1";
                string newDeliveryIDFields = "IDENTITY(INT,1,1)";
                if (isAutoRandomDeliveryID)
                {
                    newDeliveryIDFields = "IDENTITY(INT,1,1) AS RowID, 'D' + LEFT(NEWID(),5) + LEFT(NEWID(),4)";
                }

                sb.Length = 0;
                // Dates are cut to midnight by converting with style 23 (yyyy-mm-dd) and casting
                // back to DateTime. Posted comes from the sorting, and PostUser and Operator come
                // from @Operator. Mode takes the sorting's Type.
                sb.AppendLine("SELECT DISTINCT " + newDeliveryIDFields + " AS ID,A.Warehouse_No,A.Customer_id,A.Manual_ID,A.RetailOrderID");
                sb.AppendLine("	,A.SortingID,CAST(CONVERT(VARCHAR(10),GETDATE(),23) AS DateTime) AS Delivery_Date,@Operator AS Operator,CAST(1 AS BIT) AS Flag");
                sb.AppendLine("	,CAST(A.Remark AS VARCHAR(8000)) AS Remark,A.Posted,@Operator AS PostUser,CAST(CONVERT(VARCHAR(10),GETDATE(),23) AS DateTime) AS PostedDate, GETDATE() AS PostedTime,CAST(CONVERT(VARCHAR(10),GETDATE(),23) AS DateTime) AS Modi_Date,CAST(CONVERT(VARCHAR(10),GETDATE(),23) AS DateTime) AS Input_Date, GETDATE() AS Input_Time");
                // Type becomes 2 when the customer's Mathod is one of the two listed values, and 1
                // otherwise. Later the label status and the charge logic depend on this value.
                sb.AppendLine("	,a.Type [Mode],C.CartonID,CASE WHEN D.Mathod IN('自营','专柜') THEN 2 ELSE 1 END AS [Type]");
                sb.AppendLine("INTO [" + deliveryTempTable + "]");
                sb.AppendLine("FROM [" + sortingTempTable + "] A");
                // One header per sorting: a sorting packed into several cartons carries the first
                // carton's ID.
                sb.AppendLine("LEFT JOIN (SELECT SortingID, MIN(CartonID) CartonID FROM Carton GROUP BY SortingID) C ON A.SortingID=C.SortingID");
                // Because this is an inner join, a sorting whose Customer_id has no Customer row
                // gets no delivery header.
                sb.AppendLine("INNER JOIN Customer D ON A.Customer_id=D.Customer_id");
                sb.AppendLine(" WHERE 1=1 ");
                // An order that already has a Delivery row gets no new header, so running the
                // batch again does not create a second delivery for the same order.
                sb.AppendLine("   AND NOT EXISTS (SELECT 1 FROM Delivery B WHERE A.RetailOrderID=B.RetailOrderID)");

                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = cn;
                    db.AddInParameter(cmd, "Operator", DbType.String, Operator ?? string.Empty);
                    Tool.ExecuteNonQueryForLog(cmd);
                }

                // The header table is indexed on the three columns that the goods, detail, stock
                // and ID joins below use.
                Tool.CreateIndex(db, cn, sb, deliveryTempTable, "RetailOrderID");
                Tool.CreateIndex(db, cn, sb, deliveryTempTable, "SortingID");
                Tool.CreateIndex(db, cn, sb, deliveryTempTable, "ID");
                #endregion

                #region 出货单商品表
                sb.Length = 0;
                // DeliveryGoodsID keeps the last 5 characters of SortingGoodsID. For example,
                // 'S00100012' gives '00012'. This suffix is later added to the delivery ID to make
                // DeliveryGoods and DeliveryDetail keys.
                sb.AppendLine("SELECT DISTINCT A.ID,RIGHT(C.SortingGoodsID, 5) AS DeliveryGoodsID,A.SortingID");
                sb.AppendLine("	,C.Goods_No,C.UnitPrice,C.Quantity,C.Discount ");
                sb.AppendLine("INTO [" + sorting_sortingGoods_deliveryTempTable + "]");
                sb.AppendLine("FROM [" + deliveryTempTable + "] A");
                sb.AppendLine("INNER JOIN [" + sorting_sortingGoodsTempTable + "] C ON A.SortingID=C.SortingID");

                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = cn;
                    Tool.ExecuteNonQueryForLog(cmd);
                }

                Tool.CreateIndex(db, cn, sb, sorting_sortingGoods_deliveryTempTable, "ID");
                Tool.CreateIndex(db, cn, sb, sorting_sortingGoods_deliveryTempTable, "DeliveryGoodsID");
                #endregion

                #region 出货单商品明细表
                sb.Length = 0;
                sb.AppendLine("SELECT DISTINCT A.ID,RIGHT(C.SortingGoodsID, 5) AS DeliveryGoodsID,A.SortingID");
                // The size column list comes from SizeField for intSizeCount sizes. The same
                // helper is used again in the final inserts, so the column order stays the same.
                sb.AppendLine("	,D.ColorID,D.Long," + SizeField.GetSizeField(intSizeCount, "D.", ""));
                sb.AppendLine("INTO [" + sorting_sortingGoods_sortingDetail_deliveryTempTable + "]");
                sb.AppendLine("FROM [" + deliveryTempTable + "] A");
                sb.AppendLine("INNER JOIN [" + sorting_sortingGoodsTempTable + "] C ON A.SortingID=C.SortingID");
                sb.AppendLine("INNER JOIN [" + sorting_sortingGoods_sortingDetailTempTable + "] D ON C.SortingGoodsID=D.SortingGoodsID");

                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = cn;
                    Tool.ExecuteNonQueryForLog(cmd);
                }

                Tool.CreateIndex(db, cn, sb, sorting_sortingGoods_sortingDetail_deliveryTempTable, "ID");
                Tool.CreateIndex(db, cn, sb, sorting_sortingGoods_sortingDetail_deliveryTempTable, "DeliveryGoodsID");
                #endregion

                #region 统一包装预处理

                // Counts the staged headers for PlatformID 17 orders. The repack rebuild below
                // runs only when this count is above zero.
                int platform17OrderCount = 0;

                sb.Length = 0;
                sb.AppendLine("SELECT COUNT(1)");
                sb.AppendLine("FROM [" + deliveryTempTable + "] A");
                sb.AppendLine("     INNER JOIN KS2_RetailOrder B ON A.RetailOrderID = B.RetailOrderID AND B.PlatformID = 17");

                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = cn;
                    // tr is still null at this point, so this query runs outside any transaction.
                    cmd.Transaction = tr;
                    platform17OrderCount = ConvertService.ConvertToInt(cmd.ExecuteScalar());
                }
                if (platform17OrderCount > 0)
                {
                    // When KS2_SystemVersion is "1" or empty, the lines are rebuilt from BoxBill
                    // boxes with BoxStatus 3. When it is "2", they are rebuilt from Carton
                    // contents. Any other value keeps the lines copied from the sorting. Only the
                    // first test trims the value.
                    string packageType = Generic.GetOptions("KS2_SystemVersion");

                    #region 统一包装
                    if (packageType.Trim() == "1" || string.IsNullOrEmpty(packageType))
                    {
                        #region 箱-波次
                        sb.Length = 0;
                        // For PlatformID 17 sortings that have a linked box with BoxStatus 3, the
                        // staged goods and details are deleted and then rebuilt from the box
                        // contents. Sortings without such a box keep their sorting-based lines.
                        sb.AppendLine("Delete  " + sorting_sortingGoods_deliveryTempTable + "  From " + sorting_sortingGoods_deliveryTempTable + " a where 1=1");
                        sb.AppendLine(" And Exists(select 1 from " + deliveryTempTable + " b ");
                        sb.AppendLine("                 inner join KS2_RetailOrder c on b.RetailOrderID=c.RetailOrderID And C.PlatformID=17");
                        sb.AppendLine("                 inner join BoxBill d on b.SortingID=d.AccBillNo and d.AccBillType='WareSorting'");
                        sb.AppendLine("                 inner join Boxes bx on bx.BoxNo=d.BoxNo AND BX.BoxStatus=3");
                        sb.AppendLine("              where b.SortingID=a.SortingID)");
                        sb.AppendLine("           ");
                        sb.AppendLine("Delete " + sorting_sortingGoods_sortingDetail_deliveryTempTable + "  From " + sorting_sortingGoods_sortingDetail_deliveryTempTable + " a where 1=1");
                        sb.AppendLine(" And Exists(select 1 from " + deliveryTempTable + " b ");
                        sb.AppendLine("                 inner join KS2_RetailOrder c on b.RetailOrderID=c.RetailOrderID And C.PlatformID=17");
                        sb.AppendLine("                 inner join BoxBill d on b.SortingID=d.AccBillNo and d.AccBillType='WareSorting'");
                        sb.AppendLine("                 inner join Boxes bx on bx.BoxNo=d.BoxNo AND BX.BoxStatus=3");
                        sb.AppendLine("              where b.SortingID=a.SortingID)");

                        using (cmd = db.GetSqlStringCommand(sb.ToString()))
                        {
                            cmd.Connection = cn;
                            Tool.ExecuteNonQueryForLog(cmd);
                        }
                        sb.Length = 0;
                        sb.AppendLine("insert into " + sorting_sortingGoods_deliveryTempTable);
                        sb.AppendLine("SELECT A.ID,RIGHT(C.SortingGoodsID, 5) AS DeliveryGoodsID,A.SortingID");
                        // Quantity is the sum of the BoxDetail size columns. The rows are grouped
                        // by SortingGoodsID, so the same goods spread over several boxes add up to
                        // one line. For example, 2 in one box and 3 in another give 5.
                        sb.AppendLine("	,C.Goods_No,C.UnitPrice," + SizeField.GetSizeSumField(intSizeCount, "bd.") + "Quantity,C.Discount ");
                        sb.AppendLine("FROM [" + deliveryTempTable + "] A");
                        sb.AppendLine(" Inner join BoxBill bb on A.SortingID=bb.AccBillNo and bb.AccBillType='WareSorting'");
                        sb.AppendLine(" inner join Boxes bx on bx.BoxNo=bb.BoxNo AND BX.BoxStatus=3");
                        sb.AppendLine(" inner join BoxDetail bd on bb.BoxNo=bd.BoxNo");
                        sb.AppendLine("INNER JOIN SortingGoods C ON A.SortingID=C.SortingID and bd.Goods_No=c.Goods_No");
                        sb.AppendLine(" Group by A.ID,C.SortingGoodsID,A.SortingID,C.Goods_No,C.UnitPrice,C.Discount");
                        sb.AppendLine("");
                        using (cmd = db.GetSqlStringCommand(sb.ToString()))
                        {
                            cmd.Connection = cn;
                            Tool.ExecuteNonQueryForLog(cmd);
                        }
                        sb.Length = 0;
                        sb.AppendLine("insert into " + sorting_sortingGoods_sortingDetail_deliveryTempTable);
                        sb.AppendLine("SELECT DISTINCT A.ID,RIGHT(C.SortingGoodsID, 5) AS DeliveryGoodsID,A.SortingID");
                        // Each size is summed per colour and length across the boxes. The inner
                        // join to SortingDetail keeps only the colour and length combinations that
                        // exist on the sorting.
                        sb.AppendLine("	,bd.ColorID,bd.Long," + SizeField.GetSizeSinglSumField(intSizeCount, "bd.", "") + " ");
                        sb.AppendLine("FROM [" + deliveryTempTable + "] A");
                        sb.AppendLine(" Inner join BoxBill bb on A.SortingID=bb.AccBillNo and bb.AccBillType='WareSorting'");
                        sb.AppendLine(" inner join Boxes bx on bx.BoxNo=bb.BoxNo AND BX.BoxStatus=3");
                        sb.AppendLine(" inner join BoxDetail bd on bb.BoxNo=bd.BoxNo");
                        sb.AppendLine("INNER JOIN SortingGoods C ON A.SortingID=C.SortingID and bd.Goods_No=c.Goods_No");
                        sb.AppendLine("INNER JOIN SortingDetail D ON C.SortingGoodsID=D.SortingGoodsID and bd.ColorID=d.ColorID and bd.Long=d.Long");
                        sb.AppendLine(" Group by A.ID,C.SortingGoodsID,A.SortingID,C.Goods_No,bd.ColorID,bd.Long");
                        sb.AppendLine("");
                        using (cmd = db.GetSqlStringCommand(sb.ToString()))
                        {
                            cmd.Connection = cn;
                            Tool.ExecuteNonQueryForLog(cmd);
                        }
                        #endregion
                    }
                    else if (packageType == "2")
                    {
                        #region 箱-实物
                        sb.Length = 0;
                        // Carton mode: the staged lines are deleted for every PlatformID 17
                        // sorting that has any Carton row, whatever the carton's status.
                        sb.AppendLine("Delete  " + sorting_sortingGoods_deliveryTempTable + "  From " + sorting_sortingGoods_deliveryTempTable + " a where 1=1");
                        sb.AppendLine(" And Exists(select 1 from " + deliveryTempTable + " b ");
                        sb.AppendLine("                 inner join KS2_RetailOrder c on b.RetailOrderID=c.RetailOrderID And C.PlatformID=17");
                        sb.AppendLine("                 inner join Carton d on b.SortingID=d.SortingID ");
                        sb.AppendLine("              where b.SortingID=a.SortingID)");
                        sb.AppendLine("           ");
                        sb.AppendLine("Delete " + sorting_sortingGoods_sortingDetail_deliveryTempTable + "  From " + sorting_sortingGoods_sortingDetail_deliveryTempTable + " a where 1=1");
                        sb.AppendLine(" And Exists(select 1 from " + deliveryTempTable + " b ");
                        sb.AppendLine("                 inner join KS2_RetailOrder c on b.RetailOrderID=c.RetailOrderID And C.PlatformID=17");
                        sb.AppendLine("                 inner join Carton d on b.SortingID=d.SortingID");
                        sb.AppendLine("              where b.SortingID=a.SortingID)");

                        using (cmd = db.GetSqlStringCommand(sb.ToString()))
                        {
                            cmd.Connection = cn;
                            Tool.ExecuteNonQueryForLog(cmd);
                        }
                        sb.Length = 0;
                        sb.AppendLine("insert into " + sorting_sortingGoods_deliveryTempTable);
                        sb.AppendLine("SELECT A.ID,RIGHT(C.SortingGoodsID, 5) AS DeliveryGoodsID,A.SortingID");
                        // Quantity here is the sum of the CartonDetail sizes, reached through
                        // CartonGoods and matched to the sorting's goods by Goods_No.
                        sb.AppendLine("	,C.Goods_No,C.UnitPrice," + SizeField.GetSizeSumField(intSizeCount, "bdd.") + "Quantity,C.Discount ");
                        sb.AppendLine("FROM [" + deliveryTempTable + "] A");
                        sb.AppendLine(" Inner join Carton bb on A.SortingID=bb.SortingID ");
                        sb.AppendLine(" inner join CartonGoods bd on bb.CartonID=bd.CartonID");
                        sb.AppendLine(" inner join CartonDetail bdd on bd.CartonGoodsID=bdd.CartonGoodsID");
                        sb.AppendLine("INNER JOIN SortingGoods C ON A.SortingID=C.SortingID and bd.Goods_No=c.Goods_No");
                        // This EXISTS keeps the insert to the same PlatformID 17 sortings with a
                        // carton whose rows were just deleted. Without it, other orders that have
                        // cartons would get duplicate lines.
                        sb.AppendLine("Where Exists(select 1 from KS2_RetailOrder c");
                        sb.AppendLine("                    inner join Carton d on A.SortingID=d.SortingID");
                        sb.AppendLine("                where a.RetailOrderID=c.RetailOrderID And C.PlatformID=17 )");
                        sb.AppendLine(" Group by A.ID,C.SortingGoodsID,A.SortingID,C.Goods_No,C.UnitPrice,C.Discount");
                        sb.AppendLine("");
                        using (cmd = db.GetSqlStringCommand(sb.ToString()))
                        {
                            cmd.Connection = cn;
                            Tool.ExecuteNonQueryForLog(cmd);
                        }
                        sb.Length = 0;
                        sb.AppendLine("insert into " + sorting_sortingGoods_sortingDetail_deliveryTempTable);
                        sb.AppendLine("SELECT DISTINCT A.ID,RIGHT(C.SortingGoodsID, 5) AS DeliveryGoodsID,A.SortingID");
                        // Each size is summed per colour and length from the carton details. As in
                        // box mode, only combinations present on SortingDetail are kept.
                        sb.AppendLine("	,bdd.ColorID,bdd.Long," + SizeField.GetSizeSinglSumField(intSizeCount, "bdd.", "") + " ");
                        sb.AppendLine("FROM [" + deliveryTempTable + "] A");
                        sb.AppendLine(" Inner join Carton bb on A.SortingID=bb.SortingID ");
                        sb.AppendLine(" inner join CartonGoods bd on bb.CartonID=bd.CartonID");
                        sb.AppendLine(" inner join CartonDetail bdd on bd.CartonGoodsID=bdd.CartonGoodsID");
                        sb.AppendLine("INNER JOIN SortingGoods C ON A.SortingID=C.SortingID and bd.Goods_No=c.Goods_No");
                        sb.AppendLine("INNER JOIN SortingDetail D ON C.SortingGoodsID=D.SortingGoodsID and bdd.ColorID=d.ColorID and bdd.Long=d.Long");
                        sb.AppendLine("Where Exists(select 1 from KS2_RetailOrder c");
                        sb.AppendLine("                    inner join Carton d on A.SortingID=d.SortingID");
                        sb.AppendLine("                where a.RetailOrderID=c.RetailOrderID And C.PlatformID=17 )");
                        sb.AppendLine(" Group by A.ID,C.SortingGoodsID,A.SortingID,C.Goods_No,bdd.ColorID,bdd.Long");
                        sb.AppendLine("");
                        using (cmd = db.GetSqlStringCommand(sb.ToString()))
                        {
                            cmd.Connection = cn;
                            Tool.ExecuteNonQueryForLog(cmd);
                        }
                        #endregion
                    }
                    #endregion
                }
                #endregion

                //重新计算出货单的每件商品实际运费、重量
                UpdateFactPostFeeHeavy(dsSortingID.Tables[0]);
                #endregion

                #region 出货检查
                #region 生成检查临时表 - 批量
                //按仓库+出货单
                string deliveryGroupTempTable = DatabaseService.NewTempTableName();
                //按仓库+码单位+出货单
                string deliveryGroupColorTempTable = DatabaseService.NewTempTableName();
                // Builds one stock movement row per warehouse and goods, with the delivered
                // quantity negated. For example, two deliveries of 3 each from one warehouse give
                // -6. The ID starts with '#' followed by 14 characters from NEWID() and becomes
                // the Stock row's StockCode.
                sb.Clear();
                sb.AppendLine("SELECT '#' + LEFT(NEWID(),5) + LEFT(NEWID(),5) + LEFT(NEWID(),4) AS ID, A.Warehouse_No, B.Goods_No, (-1)*SUM(B.Quantity) AS Quantity");
                sb.AppendLine("INTO [" + deliveryGroupTempTable + "]");
                sb.AppendLine("FROM " + deliveryTempTable + " A INNER JOIN " + sorting_sortingGoods_deliveryTempTable + " B ON A.ID = B.ID");
                sb.AppendLine("GROUP BY A.Warehouse_No, B.Goods_No");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = cn;
                    Tool.ExecuteNonQueryForLog(cmd);
                }
                // The size list is built with a (-1)* prefix so the detail sizes are negated in
                // the same way as the goods quantity.
                string sizeColumn = SizeField.GetSizeSinglSumField(intSizeCount, "(-1)*", "");
                sb.Clear();
                sb.AppendLine("SELECT A.ID, B.ColorID, B.Long," + sizeColumn);
                sb.AppendLine("INTO [" + deliveryGroupColorTempTable + "]");
                // The inner query sums sizes per warehouse, goods, colour and length. The join
                // back to the grouped goods row gives each detail that row's ID, which ties
                // StockDetail to its Stock row.
                sb.AppendLine("FROM [" + deliveryGroupTempTable + "] A INNER JOIN (SELECT A.Warehouse_No, B.Goods_No, C.ColorID, C.Long," + SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
                sb.AppendLine("                                     FROM " + deliveryTempTable + " A INNER JOIN " + sorting_sortingGoods_deliveryTempTable + " B ON A.ID = B.ID");
                sb.AppendLine("                                                               INNER JOIN " + sorting_sortingGoods_sortingDetail_deliveryTempTable + " C ON B.ID = C.ID AND B.DeliveryGoodsID = C.DeliveryGoodsID");
                sb.AppendLine("                                     GROUP BY Warehouse_No, B.Goods_No, C.ColorID, C.Long) B ON A.Warehouse_No = B.Warehouse_No AND A.Goods_No = B.Goods_No");
                sb.AppendLine("GROUP BY A.ID, B.ColorID, B.Long");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = cn;
                    Tool.ExecuteNonQueryForLog(cmd);
                }
                #endregion
                #endregion

                #region 计算出货单号
                sb.Length = 0;
                // Reads the Zone option and pads it on the right with zeros to at least three
                // characters, so "8" becomes "800". The result is passed to every GetMaxID call.
                sb.AppendLine("SELECT [Data] FROM [Options] WHERE [Name]='Zone'");

                string zoneString = "";
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = cn;
                    zoneString = cmd.ExecuteScalar().ToString();
                }
                int len = zoneString.Length;
                while (len < 3)
                {
                    zoneString += "0";
                    len++;
                }

                string sqlNewDeliveryIDCols;
                // In random mode the text ID is used directly as the DeliveryID.
                if (isAutoRandomDeliveryID)
                {
                    sqlNewDeliveryIDCols = "A.ID";
                }
                else
                {
                    // When the numbering procedure accepts BillIDCount, a block of numbers as
                    // large as the header count is reserved in one call. Each row then passes A.ID
                    // - 1 as its offset, so the first header, ID 1, gets offset 0.
                    if (Commons.ExistProcParam("pn_GetMaxBillIdByCustomerID", "BillIDCount"))
                    {
                        #region 优化平台ID
                        int billidCount = 1;

                        sb.Length = 0;
                        sb.AppendLine("SELECT COUNT(DISTINCT ID) AS COUNTNUM FROM [" + deliveryTempTable + "] A");

                        using (cmd = db.GetSqlStringCommand(sb.ToString()))
                        {
                            cmd.Connection = cn;
                            billidCount = ConvertService.ConvertToInt(cmd.ExecuteScalar());
                        }
                        sqlNewDeliveryIDCols = GetNewBillNo(cn, db, "D", "Delivery", "DeliveryID", "", billidCount);
                        // This string is a SQL expression, not a value. It is evaluated per row in
                        // every statement that uses it, so each such statement must give the alias
                        // A to a table that has an integer ID column.
                        sqlNewDeliveryIDCols = "dbo.Get_MaxBillID('D','" + sqlNewDeliveryIDCols + "',A.ID - 1)";
                        #endregion
                    }
                    else
                    {
                        string newdbillid;
                        // Here the base number is fetched with no transaction, and each row's
                        // offset is A.ID itself.
                        GetMaxID(cn, cmd, db, null, zoneString, "D", out newdbillid, "Delivery", "DeliveryID");
                        sqlNewDeliveryIDCols = "dbo.Get_MaxBillID('D','" + newdbillid + "',A.ID)";
                    }
                }

                #endregion

                #region 生成配货单表
                string deliveryIDTempTable;
                String deliveryTempTable_temp;

                deliveryIDTempTable = DatabaseService.NewTempTableName(); //DeliveryID
                deliveryTempTable_temp = DatabaseService.NewTempTableName();

                #region 生成出货单
                sb.Length = 0;
                // Records which staged headers still have no Delivery row at this moment. The
                // goods, detail, balance and occupy inserts join on it, so lines are written only
                // for headers that are really inserted. In random mode it also numbers them with
                // its own RowID.
                sb.AppendLine("SELECT ID" + (isAutoRandomDeliveryID ? ", IDENTITY(INT, 1, 1) RowID" : "") + " INTO [" + deliveryIDTempTable + "] FROM [" + deliveryTempTable + "] A ");
                sb.AppendLine("WHERE NOT EXISTS (SELECT 1 FROM Delivery B WHERE A.RetailOrderID=B.RetailOrderID)");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = cn;
                    Tool.ExecuteNonQueryForLog(cmd);
                }

                sb.Length = 0;
                // The final header rows with their DeliveryID resolved. The later inserts, label
                // steps, accounts, sharing and central tasks all read this table.
                sb.AppendLine("SELECT " + sqlNewDeliveryIDCols + " As DeliveryID,Warehouse_No,Customer_id,Manual_ID,RetailOrderID,SortingID,Delivery_Date");
                sb.AppendLine("     ,Operator,Flag,Remark,Posted,PostUser,PostedDate,PostedTime,Modi_Date,Input_Date,Input_Time,[Mode],CartonID,[Type]");
                sb.AppendLine("INTO " + deliveryTempTable_temp);
                sb.AppendLine("FROM [" + deliveryTempTable + "] A");
                sb.AppendLine("WHERE NOT EXISTS (SELECT 1 FROM Delivery B WHERE A.RetailOrderID=B.RetailOrderID)");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = cn;
                    Tool.ExecuteNonQueryForLog(cmd);
                }

                // Read before the transaction starts. It decides later whether combination goods
                // get a stock balance bill.
                bool processWareBalance = Generic.GetOptions(db, cn, "KS_ProcessWareBalance") == "1";
                #endregion
                #endregion

                // From here until commit, every statement runs in this transaction. The staging
                // tables built above are not part of it and are not undone on rollback.
                tr = cn.BeginTransaction();

                #region 订单操作状态校验
                retval = "订单操作状态校验";

                sb.Length = 0;
                sb.AppendLine("SELECT COUNT(1) ");
                sb.AppendLine("FROM KS2_RetailOrder a");
                sb.AppendLine("INNER JOIN " + strSortingIDTempTable + " b ON a.RetailOrderID=b.RetailOrderID");
                // If any order in the batch has an OperatorStatusID outside 1 to 4, the whole
                // batch is rejected. The status is set to 5 further down, so an order that has
                // already been shipped fails here when it is sent again.
                sb.AppendLine("WHERE a.OperatorStatusID NOT IN (1, 2, 3, 4)");

                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = cn;
                    cmd.Transaction = tr;
                    int invalidStatusCount = ConvertService.ConvertToInt(Tool.ExecuteScalarForLog(cmd));
                    if (invalidStatusCount > 0)
                    {
                        // The throw reaches the catch block, which rolls back. retval still holds
                        // this stage's label, so the caller gets that label and the retry suffix.
                        throw new Exception("订单操作状态异常，不允许发货");
                    }
                }
                #endregion

                #region 订单锁定状态校验
                retval = "订单锁定状态校验";

                sb.Length = 0;
                sb.AppendLine("SELECT COUNT(1) ");
                sb.AppendLine("FROM KS2_RetailOrder a");
                sb.AppendLine("INNER JOIN " + strSortingIDTempTable + " b ON a.RetailOrderID=b.RetailOrderID");
                // A single locked order in the batch stops the whole delivery in the same way.
                sb.AppendLine("WHERE a.IsLock = 1");

                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = cn;
                    cmd.Transaction = tr;
                    int lockedOrderCount = ConvertService.ConvertToInt(Tool.ExecuteScalarForLog(cmd));
                    if (lockedOrderCount > 0)
                    {
                        throw new Exception("订单已锁定，不允许发货");
                    }
                }
                #endregion

                #region 生成出货单
                sb.Length = 0;
                sb.AppendLine("INSERT INTO Delivery (DeliveryID,Warehouse_No,Customer_id,Manual_ID,RetailOrderID,SortingID,Delivery_Date");
                sb.AppendLine("     ,Operator,Flag,Remark,Posted,PostUser,PostedDate,PostedTime,Modi_Date,Input_Date,Input_Time,[Mode],CartonID,[Type])");
                sb.AppendLine("SELECT DeliveryID,Warehouse_No,Customer_id,Manual_ID,RetailOrderID,SortingID,Delivery_Date");
                sb.AppendLine("     ,Operator,Flag,Remark,Posted,PostUser,PostedDate,PostedTime,Modi_Date,Input_Date,Input_Time,[Mode],CartonID,[Type]");
                sb.AppendLine("FROM [" + deliveryTempTable_temp + "] A");

                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = cn;
                    cmd.Transaction = tr;
                    Tool.ExecuteNonQueryForLog(cmd);
                }

                sb.Length = 0;
                sb.AppendLine("INSERT INTO DeliveryGoods (DeliveryGoodsId,DeliveryId,Goods_No,UnitPrice,Quantity,Discount)");
                // Each goods key is the delivery ID expression plus the five-character suffix. In
                // random mode A.ID is text, so the key is that text followed directly by the
                // suffix.
                sb.AppendLine("SELECT " + sqlNewDeliveryIDCols + "+A.DeliveryGoodsID," + sqlNewDeliveryIDCols + ",A.Goods_No,A.UnitPrice,A.Quantity,A.Discount");
                sb.AppendLine("FROM [" + sorting_sortingGoods_deliveryTempTable + "] A ");
                // Joining deliveryIDTempTable limits the lines to headers that passed the NOT
                // EXISTS check.
                sb.AppendLine(" INNER JOIN " + deliveryIDTempTable + " C ON A.ID=C.ID");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = cn;
                    cmd.Transaction = tr;
                    Tool.ExecuteNonQueryForLog(cmd);
                }

                sb.Length = 0;
                sb.AppendLine("INSERT INTO DeliveryDetail (DeliveryGoodsId,ColorId,Long," + SizeField.GetSizeFieldForInsert(intSizeCount, "") + ")");
                // The detail rows use the same key expression as their goods row, so each detail
                // attaches to the DeliveryGoods row inserted just before.
                sb.AppendLine("SELECT " + sqlNewDeliveryIDCols + "+A.DeliveryGoodsID,A.ColorId,A.Long," + SizeField.GetSizeField(intSizeCount, "", ""));
                sb.AppendLine("FROM [" + sorting_sortingGoods_sortingDetail_deliveryTempTable + "] A");
                sb.AppendLine(" INNER JOIN " + deliveryIDTempTable + " C ON A.ID=C.ID");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = cn;
                    cmd.Transaction = tr;
                    Tool.ExecuteNonQueryForLog(cmd);
                }
                #endregion

                #region 扣减库存
                retval = "扣减库存";
                sb.Length = 0;
                // The stock rows carry negative quantities, and StockDetail links to them by the
                // same StockCode.
                sb.AppendLine("INSERT INTO Stock (StockCode,Warehouse_No,Goods_No,Quantity)");
                sb.AppendLine("SELECT ID,Warehouse_No,Goods_No,Quantity");
                sb.AppendLine("FROM [" + deliveryGroupTempTable + "]");

                sb.AppendLine("INSERT INTO StockDetail");
                sb.AppendLine("(StockCode,ColorId,Long," + SizeField.GetSizeFieldForInsert(intSizeCount, "") + ")");
                sb.AppendLine("SELECT ID,ColorId,Long," + SizeField.GetSizeField(intSizeCount, "", ""));
                sb.AppendLine("FROM [" + deliveryGroupColorTempTable + "]");

                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = cn;
                    cmd.Transaction = tr;
                    Tool.ExecuteNonQueryForLog(cmd);
                }

                #endregion


                #region 更新线上订单号发货状态
                retval = "更新线上订单号发货状态";
                sb.Length = 0;
                // Every order in the input batch is set to status 5, including any whose header
                // was skipped because a Delivery already existed.
                sb.AppendLine("UPDATE KS2_RetailOrder SET OperatorStatusID=5 ");
                sb.AppendLine("FROM KS2_RetailOrder a");
                sb.AppendLine("INNER JOIN " + strSortingIDTempTable + " b ON a.RetailOrderID=b.RetailOrderID");

                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = cn;
                    cmd.Transaction = tr;
                    Tool.ExecuteNonQueryForLog(cmd);
                }

                #endregion

                #region 更新配货单状态已完成
                retval = "更新配货单状态为已完成";
                sb.Length = 0;
                // Every input sorting is marked Flag=1, whether or not a new delivery was written
                // for it.
                sb.AppendLine("UPDATE Sorting SET Flag=1 ");
                sb.AppendLine("FROM Sorting a");
                sb.AppendLine("WHERE EXISTS(SELECT 1 FROM " + strSortingIDTempTable + " WHERE a.SortingID=SortingID)");

                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = cn;
                    cmd.Transaction = tr;
                    Tool.ExecuteNonQueryForLog(cmd);
                }
                #endregion

                #region 出货单标签
                retval = "处理出货单标签";

                bool gb_HasScanTime = false;
                // ScanTime is written only when the GoodsLabelBill table has that column.
                if (Generic.ExistColumn("GoodsLabelBill", "ScanTime"))
                {
                    gb_HasScanTime = true;
                }

                string strBillType_sorting = Torvoza.Fgs.DAL.GoodsLabel.GetGoodsLabelBillName(Torvoza.Fgs.DAL.GoodsLabel.GoodsLabelBill.配货单);
                string strBillType_delivery = Torvoza.Fgs.DAL.GoodsLabel.GetGoodsLabelBillName(Torvoza.Fgs.DAL.GoodsLabel.GoodsLabelBill.出货单);

                //删除现有出货单标签
                sb.Length = 0;
                // Removes any delivery-type label links that already exist for the new delivery
                // IDs, so the inserts below do not duplicate them.
                sb.AppendLine(" DELETE A FROM GoodsLabelBill A INNER JOIN [" + deliveryTempTable_temp + "] B ON A.AccBillType = '" + strBillType_delivery + "' AND A.AccBillNo = B.DeliveryID ");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = cn;
                    cmd.Transaction = tr;
                    Tool.ExecuteNonQueryForLog(cmd);
                }

                bool isExistGoodsLabel = false;
                sb.Length = 0;
                sb.AppendLine("SELECT COUNT(1)");
                sb.AppendLine("FROM GoodsLabelBill A");
                // Checks whether labels are tied to the retail orders themselves. The join to
                // Delivery sees the rows inserted earlier in this transaction as well as older
                // deliveries for these sortings.
                sb.AppendLine("     INNER JOIN Delivery B ON A.AccBillNo = B.RetailOrderID AND A.AccBillType = '零售订单'");
                sb.AppendLine("WHERE EXISTS (SELECT 1 FROM [" + strSortingIDTempTable + "] CA WHERE B.SortingID = CA.SortingID) ");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = cn;
                    cmd.Transaction = tr;
                    isExistGoodsLabel = ConvertService.ConvertToInt(cmd.ExecuteScalar()) > 0;
                }
                if (isExistGoodsLabel)
                {
                    sb.Length = 0;
                    // Copies the retail-order labels onto the matching deliveries, with an empty
                    // CartonMark and no ScanTime.
                    sb.AppendLine("INSERT INTO GoodsLabelBill([LabelNo],[AccBillType],[AccBillNo],[CartonMark],[UpdateTime])");
                    sb.AppendLine("SELECT A.LabelNo, '出货单', B.DeliveryID, '', GETDATE()");
                    sb.AppendLine("FROM GoodsLabelBill A");
                    sb.AppendLine("     INNER JOIN Delivery B ON A.AccBillNo = B.RetailOrderID AND A.AccBillType = '零售订单'");
                    sb.AppendLine("WHERE EXISTS (SELECT 1 FROM [" + strSortingIDTempTable + "] CA WHERE B.SortingID = CA.SortingID) ");

                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = cn;
                        cmd.Transaction = tr;
                        Tool.ExecuteNonQueryForLog(cmd);
                    }

                    sb.Length = 0;
                    // A label's status becomes LabelStatus_Sell when the delivery Type is 1 and
                    // LabelStatus_ForWay when it is 2, and is otherwise left unchanged. The
                    // label's customer and warehouse are moved to the delivery's values.
                    sb.AppendLine(string.Format(" UPDATE A SET A.LabelStatus = CASE WHEN C.[Type] = 1 THEN {0} WHEN C.[Type] = 2 THEN {1} ELSE A.LabelStatus END, A.Customer_ID = C.Customer_id, A.Warehouse_No = C.Warehouse_No ", Torvoza.Fgs.DAL.GoodsLabel.LabelStatus_Sell, Torvoza.Fgs.DAL.GoodsLabel.LabelStatus_ForWay));
                    sb.AppendLine("FROM GoodsLabel A");
                    sb.AppendLine("     INNER JOIN GoodsLabelBill B ON A.LabelNo = B.LabelNo");
                    sb.AppendLine("     INNER JOIN Delivery C ON B.AccBillNo = C.DeliveryID AND B.AccBillType = '出货单'");
                    sb.AppendLine("WHERE EXISTS (SELECT 1 FROM [" + strSortingIDTempTable + "] CA WHERE C.SortingID = CA.SortingID) ");

                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = cn;
                        cmd.Transaction = tr;
                        Tool.ExecuteNonQueryForLog(cmd);
                    }

                }
                else
                {
                    retval = "生成出货单标签";
                    //生成出货单标签 
                    sb.Length = 0;
                    sb.AppendLine(" INSERT INTO GoodsLabelBill (LabelNo, AccBillType, AccBillNo, CartonMark, UpdateTime ");
                    if (gb_HasScanTime)
                    {
                        sb.AppendLine("    , ScanTime ");
                    }
                    sb.AppendLine(" ) ");
                    // When no retail-order labels exist, the sorting's labels are copied to the
                    // delivery and their CartonMark is kept.
                    sb.AppendLine(" SELECT A.LabelNo, '" + strBillType_delivery + "', B.DeliveryID, A.CartonMark, GETDATE() ");
                    if (gb_HasScanTime)
                    {
                        sb.AppendLine("    , GETDATE() ");
                    }
                    sb.AppendLine(" FROM GoodsLabelBill A ");
                    sb.AppendLine(" INNER JOIN [" + deliveryTempTable_temp + "] B ON A.AccBillType = '" + strBillType_sorting + "' AND A.AccBillNo = B.SortingID ");

                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = cn;
                        cmd.Transaction = tr;
                        Tool.ExecuteNonQueryForLog(cmd);
                    }

                    retval = "更新出货单标签";
                    //更新出货单标签状态为 已销售
                    sb.Length = 0;
                    sb.AppendLine(string.Format(" UPDATE A SET A.LabelStatus = CASE WHEN C.[Type] = 1 THEN {0} WHEN C.[Type] = 2 THEN {1} ELSE A.LabelStatus END, A.Customer_ID = C.Customer_id, A.Warehouse_No = C.Warehouse_No ", Torvoza.Fgs.DAL.GoodsLabel.LabelStatus_Sell, Torvoza.Fgs.DAL.GoodsLabel.LabelStatus_ForWay));
                    sb.AppendLine(" FROM GoodsLabel A ");
                    sb.AppendLine(" INNER JOIN GoodsLabelBill B ON A.LabelNo = B.LabelNo ");
                    // This branch updates only the labels of deliveries created in this run, while
                    // the other branch covers every delivery of the input sortings.
                    sb.AppendLine(" INNER JOIN [" + deliveryTempTable_temp + "] C ON B.AccBillType = '" + strBillType_delivery + "' AND B.AccBillNo = C.DeliveryID ");

                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = cn;
                        cmd.Transaction = tr;
                        Tool.ExecuteNonQueryForLog(cmd);
                    }
                }

                #endregion

                #region 发货日志
                retval = "建立发货日志";
                sb.Length = 0;
                sb.AppendLine("insert into KS2_RetailOrderRemarkLog([AutoID],[RetailOrderID],[Remark],[Operator],[ModifyTime])");
                // Writes one shipping log row per retail order. The GROUP BY removes duplicates
                // when an order has more than one header.
                sb.AppendLine("select newID(),RetailOrderID,'发货',@Operator,getDate()");
                sb.AppendLine("FROM [" + deliveryTempTable + "]");
                sb.AppendLine("group by RetailOrderID");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = cn;
                    cmd.Transaction = tr;
                    db.AddInParameter(cmd, "Operator", DbType.String, Operator ?? string.Empty);
                    Tool.ExecuteNonQueryForLog(cmd);
                }
                #endregion

                #region 发货发短信
                retval = "发货时发送短信";
                sb.Length = 0;
                // isSend is 'FALSE' when the customer's KS2_DeliverySendSms option is missing,
                // empty, 'FALSE' or '0', and 'TRUE' otherwise. Content is the customer's
                // KS2_DeliverySmsContent. Orders without a KS2_Customer row are dropped by the
                // inner join.
                sb.AppendLine(" SELECT distinct A.RetailOrderID, A.KSCustomer_ID, A.EOrderID, A.ReceiverName, A.ReceiverMobile, CASE WHEN ISNULL(T.Data,'') = '' THEN 'FALSE' WHEN ISNULL(T.Data,'') ='FALSE' THEN 'FALSE' WHEN ISNULL(T.Data,'') ='0' THEN 'FALSE' ELSE 'TRUE' END  isSend, T2.Data Content");
                sb.AppendLine(" FROM KS2_RetailOrder A");
                sb.AppendLine(" INNER JOIN [" + deliveryTempTable + "] B ON A.RetailOrderID = B.RetailOrderID ");
                sb.AppendLine(" INNER JOIN KS2_Customer KCT ON A.KSCustomer_ID= KCT.KSCustomer_ID");
                sb.AppendLine(" LEFT JOIN KS2_Options T ON A.KSCustomer_ID = T.KSCustomer_ID AND T.[Key] = 'KS2_DeliverySendSms'");
                sb.AppendLine(" LEFT JOIN KS2_Options T2 ON A.KSCustomer_ID = T2.KSCustomer_ID AND T2.[Key] = 'KS2_DeliverySmsContent'");

                DataTable dt = new DataTable();
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = cn;
                    cmd.Transaction = tr;
                    dt = db.ExecuteDataSet(cmd, tr).Tables[0];
                }

                // dt is used twice: here it writes message rows inside the transaction, and after
                // commit SendMessage uses it again.
                InsertSendMessage(db, cn, tr, sb, dt, Operator);
                #endregion

                #region 应收核算
                retval = "应收核算";
                // Accounts receivable are posted from the final header table, so only deliveries
                // created in this run are included.
                ProcessAccount(db, cn, tr, deliveryTempTable_temp);
                #endregion

                #region 生成 实际邮费 费用单
                retval = "生成 实际邮费 费用单";
                string newCharge_No;

                // Charge numbers are taken inside the transaction. lastBillID carries the
                // charge number on to the shop load-in step unless the balance step replaces it.
                GetMaxID(cn, cmd, db, tr, zoneString, "F", out newCharge_No, "Charges", "Charge_No");
                string lastBillID = newCharge_No;
                string sqlNewChargesIDCols = "dbo.Get_MaxBillID('F','" + newCharge_No + "',A.ID)";
                if (isAutoRandomDeliveryID)
                {
                    // In random mode A.ID is text, so the integer RowID supplies the numeric
                    // offset for the charge number.
                    sqlNewChargesIDCols = "dbo.Get_MaxBillID('F','" + newCharge_No + "',A.RowID)";
                }

                #region 生成费用单
                sb.Length = 0;

                sb.AppendLine("INSERT INTO[Charges]([Charge_No],[Customer_ID],[Charge_Date],[Item]");
                sb.AppendLine("      ,[Amount],[Remarks],[Posted],[PostedDate],[PostUser],[Input_Date],[Manual_ID],[Operator])");
                // Writes one freight charge per delivery header whose customer has
                // KS2_DeliveryFactPostFee turned on. The amount is the order's FactPostFee,
                // Manual_ID is the RetailOrderID, and the charge is posted by 'System' with
                // today's date.
                sb.AppendLine("SELECT " + sqlNewChargesIDCols + ",KC.Customer_ID,@Date,'电商运费'");
                sb.AppendLine("      ,KRO.FactPostFee,'[由发货单审核自动生成] 线上订单号：'+KRO.[EOrderID],1,@Date,'System',@Date");
                sb.AppendLine("      ,KRO.RetailOrderID,@Operator");
                sb.AppendLine("FROM [" + deliveryTempTable + "] A");
                sb.AppendLine("     INNER JOIN [KS2_RetailOrder] KRO ON A.RetailOrderID=KRO.RetailOrderID");
                sb.AppendLine("     INNER JOIN [KS2_Customer] KC ON KC.KSCustomer_ID=KRO.KSCustomer_ID");
                sb.AppendLine("     LEFT JOIN [KS2_Options] KO ON KO.[KSCustomer_ID] = KC.[KSCustomer_ID] AND [Key]='KS2_DeliveryFactPostFee'");
                // The ISNULL defaults make a missing option count as off: 'FALSE' is not 'TRUE',
                // and '0' is not '1'.
                sb.AppendLine("WHERE (ISNULL(KO.Data,'FALSE')='TRUE' OR ISNULL(KO.Data,'0')='1')");

                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = cn;
                    cmd.Transaction = tr;
                    db.AddInParameter(cmd, "Date", DbType.DateTime, DateTime.Today);
                    db.AddInParameter(cmd, "Operator", DbType.String, (Operator ?? string.Empty).Trim());
                    Tool.ExecuteNonQueryForLog(cmd);
                }
                #endregion
                #endregion

                #region 生成组合商品发货的损益单
                if (processWareBalance)  //启用，生成仓库损益单
                {
                    DataTable warebal_dt = new DataTable();//组合商品数据
                    string warehouseEvent_goods_calc = DatabaseService.NewTempTableName();//临时计算表名

                    retval = "生成损益单";
                    #region 获取组合商品信息
                    sb.Length = 0;
                    // First half: each combination line expands into its child items, with
                    // quantity equal to ChildQuantity times the ordered quantity. For example, a
                    // child quantity of 2 and an order of 3 give +6. The ISNULL checks drop
                    // unmatched rows, so the LEFT JOIN works like an inner join.
                    sb.AppendLine(" select B.RetailOrderID,kg.ChildGoodsNo as Goods_No,kg.ChildColorID as ColorID,kg.ChildLong as Long,kg.ChildSize as Size,kg.ChildQuantity  * B.Quantity Quantity ");
                    sb.AppendLine(" into [" + warehouseEvent_goods_calc + "]");
                    sb.AppendLine(" from KS2_RetailOrderGoods B");
                    sb.AppendLine(" left join KS2_GoodsGroup kg on B.Goods_No = kg.MainGoodsNo and B.ColorID = kg.MainColorID");
                    sb.AppendLine("                             and B.Long = kg.MainLong and B.Size = kg.MainSize");
                    sb.AppendLine("  where ISNULL(kg.ChildGoodsNo,'') <>'' and ISNULL(kg.ChildColorID,'') <>'' and ISNULL(kg.ChildLong,'') <> '' and ISNULL(kg.ChildSize,'')<>'' ");
                    sb.AppendLine(" and exists (Select 1 from [" + strSortingIDTempTable + "] where RetailOrderID = B.RetailOrderID)");

                    sb.AppendLine(" union all");
                    // Second half: the main goods leaves stock with a negative quantity. DISTINCT
                    // stops a main item that has several children from producing one negative row
                    // per child.
                    sb.AppendLine(" select distinct B.RetailOrderID,kg.MainGoodsNo Goods_No ,kg.MainColorID ColorID ,kg.MainLong Long,kg.MainSize Size,-B.Quantity");
                    sb.AppendLine(" from KS2_RetailOrderGoods B");
                    sb.AppendLine(" left join KS2_GoodsGroup kg on B.Goods_No = kg.MainGoodsNo and B.ColorID = kg.MainColorID");
                    sb.AppendLine("                             and B.Long = kg.MainLong and B.Size = kg.MainSize");
                    sb.AppendLine("  where 1=1 and ISNULL(kg.MainGoodsNo,'') <>'' and ISNULL(kg.MainColorID,'') <>'' and ISNULL(kg.MainLong,'') <> '' and ISNULL(kg.MainSize,'')<>''");
                    sb.AppendLine(" and exists (Select 1 from [" + strSortingIDTempTable + "] where RetailOrderID = B.RetailOrderID)");
                    sb.AppendLine(" ");
                    // The SELECT at the end returns the staged rows, and the check below uses them
                    // to decide whether to write a balance.
                    sb.AppendLine(" select * from [" + warehouseEvent_goods_calc + "]");
                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = cn;
                        cmd.Transaction = tr;
                        warebal_dt = db.ExecuteDataSet(cmd, tr).Tables[0];
                    }
                    #endregion
                    #region 生成损益单
                    if (warebal_dt != null && warebal_dt.Rows.Count > 0)
                    {
                        // SizeColToRow returns another table name. The balance details read from
                        // it, and the goods rows are built from it through p_GetColDataFromSize.
                        string warehouseEvent_goods = SizeColToRow(db, cn, tr, warehouseEvent_goods_calc);
                        int sizeCount = Commons.GetSizeCount();
                        string sizes = Commons.GetListSizeString(sizeCount, "", false);
                        string sizes2 = Commons.GetListSizeString(sizeCount, "A.", false);
                        string sizesadd = Commons.GetSumSizeString("A.");

                        string newBalanceID;
                        // lastBillID now holds the balance number instead of the charge number.
                        GetMaxID(cn, cmd, db, tr, zoneString, "C", out newBalanceID, "Balance", "BalanceID");
                        // From here lastBillID holds the balance number, which is what the shop
                        // load-in step receives.
                        lastBillID = newBalanceID;
                        string sqlBalanceIDCols = "dbo.Get_MaxBillID('C','" + newBalanceID + "',A.ID)";
                        if (isAutoRandomDeliveryID)
                        {
                            sqlBalanceIDCols = "dbo.Get_MaxBillID('C','" + newBalanceID + "',A.RowID)";
                        }
                        #region 损益单
                        sb.Length = 0;

                        sb.AppendLine(" insert Into Balance (BalanceID, Warehouse_No, Customer_Id, Manual_ID, Operator, [Type], Posted , PostUser, PostedDate, Input_Date, Modi_Date, Balance_Date, Remark)");
                        // One balance header is written per delivery header whose order has
                        // combination rows, with Type '1' and the RetailOrderID as Manual_ID.
                        sb.AppendLine(" select " + sqlBalanceIDCols + ", Warehouse_no, Customer_id, RetailOrderID, Operator, '1', Posted, PostUser");
                        sb.AppendLine(" ,CAST(CONVERT(VARCHAR(10),GETDATE(),23) AS DateTime), CAST(CONVERT(VARCHAR(10),GETDATE(),23) AS DateTime) ");
                        sb.AppendLine(" ,CAST(CONVERT(VARCHAR(10),GETDATE(),23) AS DateTime), CAST(CONVERT(VARCHAR(10),GETDATE(),23) AS DateTime), '[组合商品发货生成仓库损益单]' ");
                        sb.AppendLine(" FROM [" + deliveryTempTable + "] A");
                        sb.AppendLine("WHERE EXISTS (SELECT 1 FROM [" + warehouseEvent_goods_calc + "] B WHERE A.RetailOrderID=B.RetailOrderID)");
                        sb.AppendLine("");

                        
                        string balanceGoodsCalcTable = DatabaseService.NewTempTableName();
                        
                        // Runs in the same batch as the inserts that follow, so
                        // balanceGoodsCalcTable is filled before BalanceGoods reads it.
                        sb.AppendLine("exec p_GetColDataFromSize '" + warehouseEvent_goods + "','" + balanceGoodsCalcTable + "'");
                        

                        sb.AppendLine(" insert Into BalanceGoods (BalanceGoodsID, BalanceID, Goods_No, Quantity, CostPrice) ");
                        // BalanceGoodsID is the balance ID plus the row number within the order,
                        // padded to five digits: STR(3,5) gives '    3', and REPLACE turns it into
                        // '00003'. BalanceDetail numbers its rows the same way, so details attach
                        // to a goods row only when both sources number the same goods in the same
                        // order.
                        sb.AppendLine(" select " + sqlBalanceIDCols + " + REPLACE(STR(ROW_NUMBER() OVER (PARTITION by D.RetailOrderID ORDER BY D.Goods_No), 5), ' ', '0'), " + sqlBalanceIDCols + ", D.Goods_No, D.Quantity , 0");
                        // Here A is deliveryIDTempTable, which has ID and, in random mode, RowID,
                        // so the balance ID expression resolves.
                        sb.AppendLine(" FROM [" + deliveryIDTempTable + "] A ");
                        sb.AppendLine(" INNER JOIN " + deliveryTempTable + " B on A.ID = B.ID");
                        sb.AppendLine(" INNER JOIN " + balanceGoodsCalcTable + " D on B.RetailOrderID = D.RetailOrderID");
                        sb.AppendLine("");
                        sb.AppendLine(" insert Into BalanceDetail(BalanceGoodsID, ColorID, Long, " + SizeField.GetSizeFieldForInsert(intSizeCount, "") + ")");
                        sb.AppendLine("SELECT " + sqlBalanceIDCols + " + REPLACE(STR(ROW_NUMBER() OVER (PARTITION by D.RetailOrderID ORDER BY D.Goods_No), 5), ' ', '0'), D.ColorId, D.Long, " + SizeField.GetSizeField(intSizeCount, "", ""));
                        sb.AppendLine("FROM [" + deliveryIDTempTable + "] A");
                        sb.AppendLine(" INNER JOIN " + deliveryTempTable + " B ON A.ID = B.ID");
                        sb.AppendLine(" INNER JOIN " + warehouseEvent_goods + " D on B.RetailOrderID = D.RetailOrderID");
                        using (cmd = db.GetSqlStringCommand(sb.ToString()))
                        {
                            cmd.Connection = cn;
                            cmd.Transaction = tr;
                            Tool.ExecuteNonQueryForLog(cmd);
                        }
                        #endregion
                        #endregion
                    }
                }
                #endregion

                #region 扣减占货单数量
                // This step runs only when the database has an Occupy table.
                if (Generic.ExistsTable("Occupy"))
                {
                    retval = "扣减占货单数量";

                    string occupyTable = DatabaseService.NewTempTableName();
                    sb.Length = 0;
                    // Sums the shipped sizes per occupy bill, goods, colour and length from the
                    // DeliveryGoods and DeliveryDetail rows. The occupy bill must have the same
                    // customer and warehouse as the delivery. Matching on RetailOrderID takes in
                    // every Delivery of the order.
                    sb.AppendLine("SELECT F.OccupyID,G.Goods_No,H.ColorID,H.Long," + SizeField.GetSizeSinglSumField(intSizeCount, "H.", ""));
                    sb.AppendLine("INTO [" + occupyTable + "]");
                    sb.AppendLine("FROM [" + deliveryTempTable + "] A");
                    sb.AppendLine("INNER JOIN [" + deliveryIDTempTable + "] B ON A.ID = B.ID ");
                    sb.AppendLine("INNER JOIN Delivery C ON C.RetailOrderID = A.RetailOrderID");
                    sb.AppendLine("INNER JOIN KS2_RetailOrder D ON C.RetailOrderID = D.RetailOrderID");
                    sb.AppendLine("INNER JOIN KS2_Customer E ON D.KSCustomer_ID= E.KSCustomer_ID");
                    sb.AppendLine("INNER JOIN Occupy F ON E.Customer_id= F.Customer_ID AND C.Warehouse_No = F.Warehouse_No");
                    sb.AppendLine("INNER JOIN DeliveryGoods G ON C.DeliveryID = G.DeliveryID");
                    sb.AppendLine("INNER JOIN DeliveryDetail H ON G.DeliveryGoodsID = H.DeliveryGoodsID");
                    sb.AppendLine("GROUP BY F.OccupyID,G.Goods_No,H.ColorID,H.Long");
                    // Reduces OccupyDetail sizes by the summed amounts, then sets
                    // OccupyGoods.Quantity again from the detail size columns.
                    sb.AppendLine("UPDATE OccupyDetail SET " + GetOccpuyUpdateSizeField(intSizeCount, "C.", "D."));
                    sb.AppendLine(" FROM OccupyDetail C");
                    sb.AppendLine("INNER JOIN OccupyGoods B ON C.OccupyGoodsID = B.OccupyGoodsID");
                    sb.AppendLine("INNER JOIN Occupy A ON B.OccupyID = A.OccupyID");
                    sb.AppendLine("INNER JOIN [" + occupyTable + "] D ON A.OccupyID = D.OccupyID AND B.Goods_No = D.Goods_No AND C.ColorID = D.ColorID AND C.Long = D.Long");
                    sb.AppendLine("UPDATE OccupyGoods SET Quantity = " + SizeField.GetSizeAddField(intSizeCount, "C."));
                    sb.AppendLine("FROM OccupyGoods B ");
                    sb.AppendLine("INNER JOIN OccupyDetail C ON B.OccupyGoodsID = C.OccupyGoodsID");
                    sb.AppendLine("INNER JOIN [" + occupyTable + "] A ON A.OccupyID = B.OccupyID AND A.Goods_No = B.Goods_No ");

                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = cn;
                        cmd.Transaction = tr;
                        Tool.ExecuteNonQueryForLog(cmd);
                    }
                }
                #endregion

                #region 生成店铺收货和店铺核销
                retval = "生成店铺收货和店铺核销";

                // Receives lastBillID, which is the charge number, or the balance number when a
                // balance was written.
                AddShopLoadInAndCheck(Operator, cmd, db, cn, tr, strSortingIDTempTable, zoneString, lastBillID, ref retval);

                #endregion

                #region 积分
                retval = "写入积分";
                string integralOrderTempTable = DatabaseService.NewTempTableName();

                sb.Length = 0;
                // Collects the shipped orders that should earn points. Customers whose
                // KS2_IsNoIntegral option is TRUE, in any case, or 1 are left out.
                sb.AppendLine("SELECT RetailOrderID  ");
                sb.AppendLine("INTO [" + integralOrderTempTable + "]");
                sb.AppendLine("FROM [" + deliveryTempTable + "] A");
                //此订单是否不计算积分
                sb.AppendLine(" where not exists (");
                sb.AppendLine("           select 1 from ks2_RetailOrder b ");
                sb.AppendLine("               inner join ks2_Options c on b.KSCustomer_ID=c.KSCustomer_ID and c.[key]='KS2_IsNoIntegral' and (upper(c.Data)='TRUE' OR c.Data='1') ");
                sb.AppendLine("                    where b.RetailOrderID=a.RetailOrderID");
                sb.AppendLine("                  )");

                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = cn;
                    cmd.Transaction = tr;
                    Tool.ExecuteNonQueryForLog(cmd);
                }

                UpdateIntegral(db, cn, tr, integralOrderTempTable, Operator);

                #endregion

                #region 分享赚
                // Sharing is calculated only when IsVersion30 is false. A plugin found under
                // bin\Enhancement takes precedence, and the built-in CalcAndSaveSharing runs when
                // none is found.
                if (!KS2_Commons.IsVersion30())
                {
                    PluginManager.PluginManager pluginManager = new PluginManager.PluginManager();
                    pluginManager.PluginPath = AppDomain.CurrentDomain.BaseDirectory + @"bin\Enhancement";
                    var pluginFuncCalcAndSaveSharing = (Torvoza.Kingshop.Dal.Interface.IKS2_RetailOrderDelivery_CalcAndSaveSharing)pluginManager.GetPluginFunction(typeof(Torvoza.Kingshop.Dal.Interface.IKS2_RetailOrderDelivery_CalcAndSaveSharing).Name);
                    if (pluginFuncCalcAndSaveSharing != null)
                    {
                        pluginFuncCalcAndSaveSharing.CalcAndSaveSharing(Operator, db, cn, tr, taskIds, deliveryTempTable_temp);
                    }
                    else
                    {
                        CalcAndSaveSharing(Operator, db, cn, tr, taskIds, deliveryTempTable_temp);
                    }
                }
                #endregion

                #region 生成中台任务
                retval = "执行中台任务";
                sb.Length = 0;
                sb.AppendLine("SELECT A.DeliveryID");
                sb.AppendLine("FROM [" + deliveryTempTable_temp + "] A");
                // This command has no Connection set. The overload that takes the transaction runs
                // it on the transaction's connection.
                DataSet dsDeliveryID = db.ExecuteDataSet(db.GetSqlStringCommand(sb.ToString()), tr);
                foreach (DataRow dr in dsDeliveryID.Tables[0].Rows)
                {
                    // Adds one central task per new delivery. Only positive task IDs are kept for
                    // execution after commit.
                    int taskId = Torvoza.Central.Task.AddTask(db, cn, tr, "regent_KS_Delivery", ConvertService.ConvertToString(dr["DeliveryID"]), Torvoza.Central.Task.TaskType.Normal);

                    if (taskId > 0)
                    {
                        taskIds.Add(taskId);
                    }
                }
                #endregion

                // Commit covers every write from the status checks to the central tasks.
                tr.Commit();
                // Clearing tr means a failure after this line does not try to roll back a
                // transaction that is already committed.
                tr = null;
                // "OK" is set once the data is committed. A failure in the cleanup, task, plugin,
                // picking-order and SMS steps after this point is logged, but the caller still
                // gets "OK".
                retval = "OK";

                #region 释放临时表
                // The input ID table is kept, because the picking-order steps below still read it.
                DatabaseService.DropTable(cn, deliveryGroupTempTable);
                DatabaseService.DropTable(cn, deliveryGroupColorTempTable);
                DatabaseService.DropTable(cn, deliveryIDTempTable);
                DatabaseService.DropTable(cn, sorting_sortingGoods_deliveryTempTable);
                DatabaseService.DropTable(cn, sorting_sortingGoods_sortingDetail_deliveryTempTable);
                #endregion

                #region 异步执行中台任务
                // The tasks run only after commit, so they see the committed deliveries.
                foreach (int tid in taskIds)
                {
                    Torvoza.Central.CentralAPI.ExecuteTask(tid);
                }
                #endregion

                #region 修改订单跟踪 - 开启 结束 期间所复制商品订单号
                #region 创建插件实例，判断插件是否存在,不存在则需要自行处理逻辑，否则不会生成历史订单记录表
                string assembly = "Torvoza.Plugin.KS2_Picking," + "Torvoza.Plugin";
                CreatePluginInstance(assembly);
                #endregion

                string message = "";
                // message is passed by value, so the check always gets an empty string. Only the
                // return value of OverrideChangePickingOrders can fill it, and it is logged only
                // when non-empty.
                if (IsOverrideChangePickingOrders(strSortingIDTempTable, message))
                {
                    message = OverrideChangePickingOrders(strSortingIDTempTable, message);
                }
                if (!string.IsNullOrEmpty(message))
                    Log.Instance.SaveLog("KS2_RetailOrderDelivery(AddDelivery-OverrideChangePickingOrders)", null, message);

                KS2_Picking picking = new KS2_Picking();
                // ChangePickingOrders runs whether or not the override step above ran.
                picking.ChangePickingOrders(strSortingIDTempTable);
                #endregion


                //铺货客户发货 发送信息
                SendMessage(dt, Operator);
            }
            catch (Exception ex)
            {
                #region
                // The log gets the exception and the last SQL built in sb, which identifies the
                // failing statement.
                Log.Instance.SaveLog("KS2_RetailOrderDelivery(AddDelivery)", ex, sb.ToString());
                if (tr != null)
                {
                    // A rollback happens only while tr is non-null, that is, when the failure came
                    // after BeginTransaction and before commit.
                    tr.Rollback();
                }
                #endregion
            }
            finally
            {
                #region
                // The connection is closed on every path, success or failure.
                if (cn != null) cn.Close();
                #endregion
            }

            // For example, a failure at the lock check returns "订单锁定状态校验 异常, 请重试 !", the stage
            // label followed by the retry suffix.
            if (retval != "OK")
                retval += " 异常, 请重试 !";

            return retval;
        }

       
    }
}
