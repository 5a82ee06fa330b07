/*
 * Turns a batch of sortings into store receipts and then into sales check bills, all on the
 * caller's connection and transaction. The caller passes tbSortingID, a temp table with SortingID
 * and KSCustomer_ID columns. Each stage fills a fresh temp table, inserts the real bills from it,
 * and rebuilds the same bill ID from that table's row in every follow-up insert, so headers,
 * lines, detail and label links stay tied together. Checks split into two bill families by the
 * customer's Mathod: one goes to Check, CheckGoods and CheckDetail, the other to CheckL,
 * CheckLGoods and CheckLDetail, and both write payments to CheckPay. sReturnMessage names the
 * stage in progress.
 */
using System;
using System.Linq;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data;
using Torvoza.Core;
using Torvoza.Fgs.DAL;
using Torvoza.Common.Dal;
using Torvoza.Kingshop.Dal.Interface;

namespace Torvoza.Kingshop.NewDal
{
    public partial class KS2_RetailOrderDelivery
    {
        /// <summary>
        /// The statements must run in this order, because each insert reads temp tables that
        /// earlier steps filled, and every ID expression depends on row numbers fixed when those
        /// tables were created. The method returns without writing anything when no delivery in the
        /// batch still lacks a receipt. It returns again, before any checks, when no sorting's
        /// customer has the check option on. Zone is used only as an argument to GetMaxID.
        /// </summary>
        public void AddShopLoadInAndCheck(string Operator, DbCommand cmd, Database db, DbConnection conn, DbTransaction trans, string tbSortingID, string Zone, string MAXID
            , ref string sReturnMessage)
        {
            // Read once here; it picks the ID scheme for receipts and for both check families for
            // the whole call.
            var bAutoRandomCheckID = Generic.GetOptions("KS_AutoRandomCheckID").Trim() == "1";
            // sReturnMessage is passed by ref, so each stage label assigned to it is already in
            // the caller's variable if a later statement throws.
            sReturnMessage = "生成渠道收货";

            // Staging table with one row per delivery that will get a receipt; its ID column is
            // the row number used to build receipt IDs.
            var tbShopTin = DatabaseService.NewTempTableName();
            sb.Length = 0;
            // TinShop is the order's DefaultCheckCustomer_ID when that is non-blank after
            // trimming, otherwise the KS2_Customer's Customer_Id. Tin_Date converts today to a
            // yyyy-mm-dd string (style 23) and back, which gives today at midnight.
            sb.AppendLine("SELECT DISTINCT ID=IDENTITY(INT,1,1),A.DeliveryId,CASE WHEN RTRIM(ISNULL(C.DefaultCheckCustomer_ID,'')) = '' THEN KCA.Customer_Id ELSE C.DefaultCheckCustomer_ID END AS TinShop,CAST(CONVERT(VARCHAR(10),GETDATE(),23) AS DateTime) AS Tin_Date");
            sb.AppendLine("	,@Operator AS Operator,CAST(A.Remark AS VARCHAR(8000)) AS Remark,A.Warehouse_No AS FMWarehouse_No,1 AS [Type]");
            // In random mode an extra MaxID column holds 'I' followed by nine characters taken
            // from two NEWID values. Storing it in the staging row means every later statement
            // reads the same ID for that row instead of generating a new one.
            sb.AppendLine("	,A.Posted,@Operator AS PostUser,A.PostedDate,GETDATE() AS Input_Date,A.RetailOrderID Manual_ID" + (bAutoRandomCheckID ? ",'I' + LEFT(NEWID(),5) + LEFT(NEWID(),4) AS MaxID" : ""));
            sb.AppendLine("INTO [" + tbShopTin + "]");
            sb.AppendLine("FROM Delivery A");
            sb.AppendLine("INNER JOIN [" + tbSortingID + "] B ON A.SortingID=B.SortingID");
            sb.AppendLine("INNER JOIN KS2_RetailOrder C ON A.RetailOrderID=C.RetailOrderID");
            sb.AppendLine("INNER JOIN KS2_Customer KCA ON C.KSCustomer_ID =KCA.KSCustomer_ID");
            // Deliveries that already have a Type 1 receipt are skipped, so running the same batch
            // twice does not add a second receipt.
            sb.AppendLine("WHERE NOT EXISTS (SELECT 1 FROM ShopTin C WHERE C.Type=1 AND A.DeliveryId=C.DeliveryId)");
            // A delivery qualifies only if the KSCustomer_ID in tbSortingID has
            // KS2_DeliveryBuildShopCheck or KS2_DeliveryBuildShopTin set to TRUE or 1.
            sb.AppendLine(" and (exists(select 1 from KS2_Options ko where ko.[Key]='KS2_DeliveryBuildShopCheck' and ko.KSCustomer_ID=b.KSCustomer_ID and (ko.Data='TRUE' OR ko.Data='1'))");
            sb.AppendLine(" OR exists(select 1 from KS2_Options ko where ko.[Key]='KS2_DeliveryBuildShopTin' and ko.KSCustomer_ID=b.KSCustomer_ID and (ko.Data='TRUE' OR ko.Data='1')))");
            using (cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                // A null Operator is sent as an empty string.
                db.AddInParameter(cmd, "@Operator", DbType.String, Operator ?? string.Empty);
                cmd.ExecuteNonQueryForLog();
            }
            int nRowCount = 0;
            // This count decides whether any further step runs.
            using (cmd = db.GetSqlStringCommand("SELECT COUNT(1) FROM [" + tbShopTin + "]"))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                nRowCount = ConvertService.ConvertToInt(cmd.ExecuteScalar());
            }

            // With no new receipts, the check stage is skipped as well, because the method ends
            // here.
            if (nRowCount == 0)
            {
                return;
            }

            // A clustered index on DeliveryId serves the joins to DeliveryGoods in the inserts
            // below.
            Tool.CreateClusteredIndex(db, conn, trans, sb, tbShopTin, "DeliveryId");

            var sShopTinID = "";

            // sShopTinID is a SQL expression rather than a value. It is pasted into each later
            // statement in which alias sti is the staging table.
            if (bAutoRandomCheckID)
            {
                // Each receipt has its own random ID, made with its row of tbShopTin.
                sShopTinID = "sti.MaxID";
            }
            else
            {
                string sTempID = string.Empty;
                GetMaxID(conn, cmd, db, trans, Zone, "I", out sTempID, "ShopTin", "ShopTinID");
                sShopTinID = "dbo.Get_MaxBillID('I','" + sTempID + "', sti.ID)";
            }


            //渠道收货
            sb.Length = 0;
            // Receipt headers, one per staging row, each using the ID that sShopTinID gives for
            // that row.
            sb.AppendLine("INSERT INTO ShopTin ");
            sb.AppendLine("(ShopTinId,DeliveryId,TinShop,Tin_Date,Operator,remark,FMWarehouse_No,[Type],Posted,PostUser,PostedDate,Input_Date,Manual_Id)");
            sb.AppendLine("SELECT " + sShopTinID + ",DeliveryId,TinShop,Tin_Date,Operator,remark,FMWarehouse_No,[Type],Posted,PostUser,PostedDate,Input_Date,Manual_Id");
            sb.AppendLine("FROM [" + tbShopTin + "] sti");
            using (cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                cmd.ExecuteNonQueryForLog();

            }
            sb.Length = 0;
            sb.AppendLine("INSERT INTO ShopTinGoods");
            sb.AppendLine("(ShopTinGoodsId,ShopTinId,Goods_No,UnitPrice,Quantity,BalancePrice)");
            // The line ID is the receipt ID followed by DeliveryGoodsID from character 11 on,
            // which drops its first 10 characters. For example, a 13-character DeliveryGoodsID
            // contributes its last 3 characters. ShopTinDetail below rebuilds the same key so its
            // rows link to these lines.
            sb.AppendLine("SELECT " + sShopTinID + "+SUBSTRING(B.DeliveryGoodsID,11,LEN(B.DeliveryGoodsID))," + sShopTinID + ",B.Goods_No,B.UnitPrice,B.Quantity,B.BalancePrice ");
            sb.AppendLine("FROM [" + tbShopTin + "] sti");
            sb.AppendLine("INNER JOIN DeliveryGoods B ON sti.DeliveryID=B.DeliveryID");
            using (cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                cmd.ExecuteNonQueryForLog();

            }
            var nShopTinSSTableCount = 0;
            // The sysobjects lookup with xtype 'U' returns 1 only when a user table
            // dbo.ShopTinSSGoods exists. The SS goods and SS detail copies below run only in that
            // case.
            using (cmd = db.GetSqlStringCommand("SELECT COUNT(*) FROM dbo.sysobjects WHERE id=object_id('dbo.ShopTinSSGoods') AND xtype='U'"))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                nShopTinSSTableCount = ConvertService.ConvertToInt(cmd.ExecuteScalar());
            }
            if (nShopTinSSTableCount == 1)
            {
                sb.Length = 0;
                // Same rows and keys as ShopTinGoods, written to the SS goods table.
                sb.AppendLine("INSERT INTO ShopTinSSGoods");
                sb.AppendLine("(ShopTinSSGoodsId,ShopTinId,Goods_No,UnitPrice,Quantity,BalancePrice)");
                sb.AppendLine("SELECT " + sShopTinID + "+SUBSTRING(B.DeliveryGoodsID,11,LEN(B.DeliveryGoodsID))," + sShopTinID + ",B.Goods_No,B.UnitPrice,B.Quantity,B.BalancePrice ");
                sb.AppendLine("FROM [" + tbShopTin + "] sti");
                sb.AppendLine("INNER JOIN DeliveryGoods B ON sti.DeliveryID=B.DeliveryID");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQueryForLog();

                }
            }
            sb.Length = 0;
            sb.AppendLine("INSERT INTO ShopTinDetail");
            // SizeField builds the size column names for intSizeCount sizes. The insert list and
            // the select list must use the same count so the columns line up.
            sb.AppendLine("(ShopTinGoodsId,ColorId,Long," + SizeField.GetSizeFieldForInsert(intSizeCount, "") + ")");
            // Joining down to DeliveryDetail gives each detail row the same goods key that was
            // built for its receipt line above.
            sb.AppendLine("SELECT " + sShopTinID + "+SUBSTRING(B.DeliveryGoodsID,11,LEN(B.DeliveryGoodsID)),C.ColorID,C.Long," + SizeField.GetSizeField(intSizeCount, "", ""));
            sb.AppendLine("FROM [" + tbShopTin + "] sti");
            sb.AppendLine("INNER JOIN DeliveryGoods B ON sti.DeliveryID=B.DeliveryID");
            sb.AppendLine("INNER JOIN DeliveryDetail C ON B.DeliveryGoodsID=C.DeliveryGoodsID");
            using (cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                cmd.ExecuteNonQueryForLog();

            }
            if (nShopTinSSTableCount == 1)
            {
                sb.Length = 0;
                // Same rows as ShopTinDetail, keyed by the SS goods IDs built above.
                sb.AppendLine("INSERT INTO ShopTinSSDetail");
                sb.AppendLine("(ShopTinSSGoodsId,ColorId,Long," + SizeField.GetSizeFieldForInsert(intSizeCount, "") + ")");
                sb.AppendLine("SELECT " + sShopTinID + "+SUBSTRING(B.DeliveryGoodsID,11,LEN(B.DeliveryGoodsID)),C.ColorID,C.Long," + SizeField.GetSizeField(intSizeCount, "", ""));
                sb.AppendLine("FROM [" + tbShopTin + "] sti");
                sb.AppendLine("INNER JOIN DeliveryGoods B ON sti.DeliveryID=B.DeliveryID");
                sb.AppendLine("INNER JOIN DeliveryDetail C ON B.DeliveryGoodsID=C.DeliveryGoodsID");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQueryForLog();

                }
            }
            sReturnMessage = "生成渠道收货标签";
            var bScanTime = false;
            // ScanTime and Position are written only when those columns exist, so the same SQL
            // runs on schemas with or without them.
            if (Generic.ExistColumn("GoodsLabelBill", "ScanTime"))
            {
                bScanTime = true;
            }
            var bPutaway = false;
            if (Generic.ExistColumn("GoodsLabel", "Position"))
            {
                bPutaway = true;
            }
            // Labels move from the 渠道确认 bill type, keyed by DeliveryID, to the 渠道收货 bill type,
            // keyed by receipt ID.
            var sGoodsLabelSourceBillType = GoodsLabel.GetGoodsLabelBillName(GoodsLabel.GoodsLabelBill.渠道确认);
            var sGoodsLabelBillType = GoodsLabel.GetGoodsLabelBillName(GoodsLabel.GoodsLabelBill.渠道收货);

            sb.Length = 0;
            // Label links already attached to these receipt IDs are deleted first, which keeps a
            // rerun from doubling them. Each label on the delivery's source bill is then linked to
            // the new receipt, keeping its CartonMark.
            sb.AppendLine(" DELETE A FROM GoodsLabelBill A INNER JOIN [" + tbShopTin + "] sti ON A.AccBillType = '" + sGoodsLabelBillType + "' AND A.AccBillNo = " + sShopTinID + " ");
            sb.AppendLine(" INSERT INTO GoodsLabelBill (LabelNo, AccBillType, AccBillNo, CartonMark, UpdateTime ");
            if (bScanTime)
            {
                sb.AppendLine("    , ScanTime ");
            }
            sb.AppendLine(" ) ");
            sb.AppendLine(" SELECT A.LabelNo, '" + sGoodsLabelBillType + "', " + sShopTinID + ", A.CartonMark, GETDATE() ");
            if (bScanTime)
            {
                sb.AppendLine("    , GETDATE() ");
            }
            sb.AppendLine(" FROM GoodsLabelBill A ");
            sb.AppendLine(" INNER JOIN [" + tbShopTin + "] sti ON A.AccBillType = '" + sGoodsLabelSourceBillType + "' AND A.AccBillNo = sti.DeliveryID ");
            using (cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                cmd.ExecuteNonQueryForLog();

            }
            sReturnMessage = "更新渠道收货标签";
            //标签入库
            sb.Length = 0;
            // Labels linked to the new receipts get the stock status and the receiving shop
            // TinShop as owner, and their warehouse is cleared. Position is set to 1 when that
            // column exists.
            sb.AppendLine(string.Format(" UPDATE A SET A.LabelStatus = {0}, A.Customer_ID = sti.TinShop, A.Warehouse_No = '' ", GoodsLabel.LabelStatus_Stock));
            if (bPutaway)
            {
                sb.AppendLine("    , A.Position = 1 ");
            }
            sb.AppendLine(" FROM GoodsLabel A ");
            sb.AppendLine(" INNER JOIN GoodsLabelBill B ON A.LabelNo = B.LabelNo ");
            sb.AppendLine(" INNER JOIN [" + tbShopTin + "] sti ON B.AccBillType = '" + sGoodsLabelBillType + "' AND B.AccBillNo = " + sShopTinID + " ");
            using (cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                cmd.ExecuteNonQueryForLog();

            }

            sReturnMessage = "查询待生成核销";
            // Check staging holds one row per sorting in the batch whose customer has
            // KS2_DeliveryBuildShopCheck on. Unlike receipts, KS2_DeliveryBuildShopTin alone does
            // not qualify a row.
            var tbCheck = DatabaseService.NewTempTableName();
            sb.Length = 0;
            // Customer_Id uses the same blank test as TinShop. PostedDate here is a yyyy-mm-dd
            // string, not a datetime.
            sb.AppendLine("SELECT CASE WHEN RTRIM(ISNULL(C.DefaultCheckCustomer_ID,'')) = '' THEN KCA.Customer_Id ELSE C.DefaultCheckCustomer_ID END Customer_Id ,CAST(CONVERT(VARCHAR(10),GETDATE(),23) AS DateTime) AS CheckDate ,GETDATE() AS Modi_Date ,@Operator AS Operator ,A.Posted ,");
            sb.AppendLine("       CONVERT(varchar(20), GETDATE(), 23) AS PostedDate ,@Operator AS PostUser,A.RetailOrderID AS Manual_ID,a.RetailOrderID , GETDATE() AS CheckTime ,CAST(A.Remark AS VARCHAR(8000)) AS Remark,GETDATE() AS Input_Date,D.VIP AS VIP_Card,a.SortingID, E.Mathod");
            sb.AppendLine("INTO [" + tbCheck + "]");
            sb.AppendLine("FROM Sorting A");
            sb.AppendLine("INNER JOIN KS2_RetailOrder C ON A.RetailOrderID=C.RetailOrderID");
            sb.AppendLine("INNER JOIN KS2_Customer KCA ON C.KSCustomer_ID =KCA.KSCustomer_ID");
            // The LEFT JOIN keeps orders without a VIP; for those, VIP_Card is null.
            sb.AppendLine("LEFT JOIN CustomerVIP D ON C.vip=D.vip AND ISNULL(D.vip,'')<>''");
            // The inner join on Customer drops any sorting whose chosen customer has no Customer
            // row. It also supplies Mathod, which sends the row to one of the two check families.
            sb.AppendLine("INNER JOIN Customer E ON CASE WHEN RTRIM(ISNULL(C.DefaultCheckCustomer_ID,'')) = '' THEN KCA.Customer_Id ELSE C.DefaultCheckCustomer_ID END=E.Customer_ID");
            sb.AppendLine(" where exists (select 1 from [" + tbSortingID + "] st where a.SortingID=st.SortingID)");
            sb.AppendLine(" and exists(select 1 from KS2_Options ko where ko.[Key]='KS2_DeliveryBuildShopCheck' and ko.KSCustomer_ID=c.KSCustomer_ID and (ko.Data='TRUE' OR ko.Data='1'))");
            using (cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                db.AddInParameter(cmd, "@Operator", DbType.String, Operator ?? string.Empty);
                cmd.ExecuteNonQueryForLog();
            }
            nRowCount = 0;
            using (cmd = db.GetSqlStringCommand("SELECT COUNT(1) FROM [" + tbCheck + "]"))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                nRowCount = ConvertService.ConvertToInt(cmd.ExecuteScalar());
            }

            // With nothing to check, the method ends after the receipts are done.
            if (nRowCount == 0)
            {
                return;
            }

            // An index on Mathod serves the two family filters below.
            Tool.CreateIndex(db, conn, trans, sb, tbCheck, "Mathod");

            var tbRetailCheck = DatabaseService.NewTempTableName();
            var tbRetailCheckGoods = DatabaseService.NewTempTableName();
            var tbRetailCheckDetail = DatabaseService.NewTempTableName();

            // sCheckID fills the ID column. In seeded mode ID is a plain row number. In random
            // mode the row number goes to RowID and ID becomes 'K' plus nine NEWID characters, so
            // A.ID is itself the check number.
            var sCheckID = "IDENTITY(INT,1,1)";
            if (bAutoRandomCheckID)
            {
                sCheckID = "IDENTITY(INT,1,1) AS RowID, 'K' + LEFT(NEWID(),5) + LEFT(NEWID(),4)";
            }

            sReturnMessage = "生成自营核销";
            sb.Length = 0;
            // Rows whose Mathod is 自营 or 专柜 form the Check family.
            sb.AppendLine("SELECT DISTINCT " + sCheckID + " AS ID,*");
            sb.AppendLine("INTO [" + tbRetailCheck + "]");
            sb.AppendLine("FROM [" + tbCheck + "] A");
            sb.AppendLine("WHERE A.Mathod IN ('自营','专柜')");
            using (cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                cmd.ExecuteNonQueryForLog();
            }
            // The rows are read into memory only to test for emptiness and to drive the per-row
            // promotion update.
            DataTable dtRetailCheck = null;
            using (cmd = db.GetSqlStringCommand("SELECT * FROM [" + tbRetailCheck + "]"))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                dtRetailCheck = db.ExecuteDataSet(cmd, trans).Tables[0];
            }
            // When no row matched, the whole Check family is skipped; the CheckL family below
            // still runs.
            if (dtRetailCheck != null && dtRetailCheck.Rows.Count > 0)
            {
                Tool.CreateIndex(db, conn, trans, sb, tbRetailCheck, "ID");
                Tool.CreateIndex(db, conn, trans, sb, tbRetailCheck, "SortingID");
                Tool.CreateIndex(db, conn, trans, sb, tbRetailCheck, "RetailOrderID");
                Tool.CreateIndex(db, conn, trans, sb, tbRetailCheck, "Manual_ID");
                // This makes one round trip per check row. It appends each promotion of the order
                // to Remark as a comma, then the name, amount and gift name; for example,
                // promotions X 10.00 and Y 5.00 add ',X10.00,Y5.00'. The existing Remark is cut to
                // 4000 characters before appending.
                foreach (DataRow rowprom in dtRetailCheck.Rows)
                {
                    var sqlProm = string.Format(@"
                DECLARE @s VARCHAR(8000)
                SET @S=''
                SELECT @S=@S+','+ISNULL(PromotionName,'')+CONVERT(VARCHAR(20),DiscountAmount)+ISNULL(GiftItemName,'') FROM KS2_RetailOrderPromotion
                WHERE RetailOrderID=@RetailOrderID
                 UPDATE [{0}] SET REMARK=CAST(ISNULL(REMARK,'') AS VARCHAR(4000))+@S WHERE [ID]=@ID
                ", tbRetailCheck);
                    using (cmd = db.GetSqlStringCommand(sqlProm))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = trans;
                        db.AddInParameter(cmd, "@RetailOrderID", DbType.String, rowprom["RetailOrderID"].ToString());
                        // ID is sent as a string. In seeded mode the column is an int and SQL
                        // Server converts the parameter for the comparison.
                        db.AddInParameter(cmd, "@ID", DbType.String, rowprom["ID"].ToString());
                        cmd.ExecuteNonQueryForLog();
                    }
                }

                sb.Length = 0;
                // In goods staging, CheckGoodsID is the SortingGoodsID from character 11 on; it is
                // prefixed with the check ID at insert. BalancePrice starts equal to UnitPrice,
                // and STATUS is a fixed sale marker.
                sb.AppendLine("SELECT DISTINCT SUBSTRING(B.SortingGoodsID,11,LEN(B.SortingGoodsID)) AS CheckGoodsID ,C.ID ,B.Goods_No ,B.Quantity ,B.UnitPrice ,");
                sb.AppendLine("       B.Discount ,B.UnitPrice AS BalancePrice ,'销售' AS [STATUS]");
                sb.AppendLine("INTO [" + tbRetailCheckGoods + "]");
                sb.AppendLine("FROM Sorting A");
                sb.AppendLine("INNER JOIN SortingGoods B ON A.SortingID=B.SortingID");
                sb.AppendLine("INNER JOIN [" + tbRetailCheck + "] C ON A.SortingID=C.SortingID");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQueryForLog();
                }
                sb.Length = 0;
                // Detail rows use the same CheckGoodsID suffix, so they join back to their goods
                // line once both are prefixed.
                sb.AppendLine("SELECT DISTINCT E.ID,SUBSTRING(C.SortingGoodsID,11,LEN(C.SortingGoodsID)) AS CheckGoodsID");
                sb.AppendLine("	,D.ColorID,D.Long," + SizeField.GetSizeField(intSizeCount, "", ""));
                sb.AppendLine("INTO [" + tbRetailCheckDetail + "]");
                sb.AppendLine("FROM Sorting A");
                sb.AppendLine("INNER JOIN SortingGoods C ON A.SortingID=C.SortingID");
                sb.AppendLine("INNER JOIN SortingDetail D ON C.SortingGoodsID=D.SortingGoodsID");
                sb.AppendLine("INNER JOIN [" + tbRetailCheck + "] E ON A.SortingID=E.SortingID");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQueryForLog();
                }

                sb.Clear();
                // UnitPrice and BalancePrice are replaced with the quantity-weighted average
                // DiscountPrice of the order's lines for that Goods_No, counting only lines listed
                // in KS2_SortingTemp. For example, 2 units at 50 and 1 at 80 give (100+80)/3 = 60.
                // A zero total quantity divides by 1 instead. Goods with no matching order line
                // keep their sorting price.
                sb.AppendLine(" Update A");
                sb.AppendLine(" Set a.UnitPrice=b.pice");
                sb.AppendLine(" , a.BalancePrice=b.pice");
                sb.AppendLine(" From [" + tbRetailCheckGoods + "] A");
                sb.AppendLine("INNER JOIN [" + tbRetailCheck + "] C ON A.ID=C.ID");
                sb.AppendLine(" INNER JOIN (");
                sb.AppendLine(" SELECT ");
                sb.AppendLine("      B.RetailOrderID, B.Goods_No,SUM(ISNULL(B.DiscountPrice * B.Quantity,0))/(CASE WHEN ISNULL(SUM(B.Quantity),0)=0 THEN 1 ELSE SUM(B.Quantity) END) pice");
                sb.AppendLine(" FROM KS2_RetailOrderGoods B ");
                sb.AppendLine(" INNER JOIN [" + tbRetailCheck + "] T ON B.RetailOrderID = T.RetailOrderID");
                sb.AppendLine(" WHERE 1=1");
                sb.AppendLine(" And Exists(select 1 from KS2_SortingTemp c Where c.RetailOrderID=B.RetailOrderID and c.KBAutoID=b.AutoID)");
                sb.AppendLine(" GROUP BY b.Goods_No,b.RetailOrderID");
                sb.AppendLine("            ) B on B.RetailOrderID=C.RetailOrderID and A.Goods_No=b.Goods_No");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQueryForLog();
                }
                //--防止锁Check表
                sb.Length = 0;
                // This changes no data. It writes one existing Check row inside the transaction
                // before new check IDs are taken, and touches no row when Check is empty.
                sb.AppendLine("UPDATE [Check] SET CheckID=CheckID");
                sb.AppendLine("WHERE CheckID=(SELECT TOP 1 CheckID from [Check])");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQueryForLog();
                }
                // MAXID becomes a SQL expression over alias A. It is either the random ID column
                // itself, or Get_MaxBillID with prefix K, the seed GetMaxID returns for
                // Check.CheckID, and the row number.
                if (bAutoRandomCheckID == true)
                {
                    MAXID = "A.ID";
                }
                else
                {
                    GetMaxID(conn, cmd, db, trans, Zone, "K", out MAXID, "Check", "CheckID");
                    MAXID = "dbo.Get_MaxBillID('K','" + MAXID + "',A.ID)";
                }
                var tbRetailCheckBill = DatabaseService.NewTempTableName();
                sb.Length = 0;
                // This list is captured before the header insert. Once the headers exist, the same
                // NOT EXISTS test would exclude every row, so goods, detail and payments must key
                // off this list of rows whose Manual_ID was not yet in Check.
                sb.AppendLine("SELECT ID INTO [" + tbRetailCheckBill + "] FROM [" + tbRetailCheck + "] A ");
                sb.AppendLine("WHERE NOT EXISTS (SELECT Manual_ID FROM [Check] B WHERE A.Manual_ID=B.Manual_ID)");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQueryForLog();
                }
                sb.Length = 0;
                // Only orders with no existing Check for their Manual_ID get a header, so a rerun
                // does not duplicate checks.
                sb.AppendLine("INSERT INTO [Check] (CheckID,Customer_ID,CheckDate,Modi_Date,Operator,Posted");
                sb.AppendLine("     ,PostedDate,PostUser,Manual_ID,CheckTime,Remark,Input_Date,VIP_Card,RetailOrderID)");
                sb.AppendLine("SELECT " + MAXID + ",Customer_ID,CheckDate,Modi_Date,Operator,Posted");
                sb.AppendLine("     ,PostedDate,PostUser,Manual_ID,CheckTime,Remark,Input_Date,VIP_Card,RetailOrderID");
                sb.AppendLine("FROM [" + tbRetailCheck + "] A");
                sb.AppendLine("WHERE NOT EXISTS (SELECT Manual_ID FROM [Check] B WHERE A.Manual_ID=B.Manual_ID)");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQueryForLog();

                }
                sb.Length = 0;
                sb.AppendLine("INSERT INTO CheckGoods (CheckGoodsID,CheckID,Goods_No,Quantity,UnitPrice,Discount,DiscountPrice,pre_discountprice,BalancePrice,[STATUS])");
                // CheckGoodsID is the check ID followed by the sorting line suffix. DiscountPrice
                // and pre_discountprice both take the averaged UnitPrice.
                sb.AppendLine("SELECT " + MAXID + "+A.CheckGoodsID," + MAXID + ",A.Goods_No,A.Quantity,A.UnitPrice,A.Discount,A.UnitPrice,A.UnitPrice,A.BalancePrice,[STATUS]");
                sb.AppendLine("FROM [" + tbRetailCheckGoods + "] A");
                sb.AppendLine("INNER JOIN [" + tbRetailCheckBill + "] B ON A.ID=B.ID");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQueryForLog();
                }
                sb.Length = 0;
                sb.AppendLine("INSERT INTO CheckDetail (CheckGoodsID,ColorId,Long," + SizeField.GetSizeFieldForInsert(intSizeCount, "") + ")");
                // Detail rows are written only for checks in the new-bill list, keyed to match
                // CheckGoods.
                sb.AppendLine("SELECT " + MAXID + "+A.CheckGoodsID,A.ColorId,A.Long," + SizeField.GetSizeField(intSizeCount, "", ""));
                sb.AppendLine("FROM [" + tbRetailCheckDetail + "] A");
                sb.AppendLine("INNER JOIN [" + tbRetailCheckBill + "] B ON A.ID=B.ID");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQueryForLog();
                }
                sb.Length = 0;
                // Each new check gets one CheckPay row. Amount sums DiscountPrice times Quantity
                // over its goods, with nulls counted as 0, and the payment is a single
                // RetailPayment row with SetDefault = 1. If no default payment exists, the cross
                // join yields no rows and no CheckPay is written.
                sb.AppendLine(";WITH cteData ");
                sb.AppendLine("AS (");
                sb.AppendLine("      SELECT CheckID,SUM(ISNULL(DiscountPrice,0) * ISNULL(Quantity,0)) AS Amount");
                sb.AppendLine("    FROM CheckGoods A");
                // Replace rewrites alias A to B so the ID expression reads the bill-list row; for
                // example, 'A.ID' becomes 'B.ID'.
                sb.AppendLine("    INNER JOIN [" + tbRetailCheckBill + "] B ON A.CheckID=" + MAXID.Replace("A.", "B."));
                sb.AppendLine("    GROUP BY CheckID");
                sb.AppendLine(")");
                sb.AppendLine(",cteRetailPayment ");
                sb.AppendLine("AS (");
                sb.AppendLine("    SELECT TOP 1 PaymentID ");
                sb.AppendLine("    FROM RetailPayment ");
                sb.AppendLine("    WHERE ISNULL(SetDefault,0) = 1 ");
                sb.AppendLine(")");
                sb.AppendLine("INSERT INTO CheckPay(CheckID,PaymentID,PayMoney,Balance)");
                sb.AppendLine("SELECT A.CheckID,B.PaymentID,A.Amount,0");
                sb.AppendLine("FROM cteData A, cteRetailPayment B ");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQueryForLog();

                }
                //将核销单中的标签状态更新为相应的状态
                sReturnMessage = "生成自营核销单标签";
                sGoodsLabelSourceBillType = GoodsLabel.GetGoodsLabelBillName(GoodsLabel.GoodsLabelBill.渠道确认);
                // Check labels reuse the delivery's 渠道确认 source bills and are relinked under the
                // 核销单 bill type.
                sGoodsLabelBillType = GoodsLabel.GetGoodsLabelBillName(GoodsLabel.GoodsLabelBill.核销单);

                sb.Length = 0;
                // This follows the same delete-then-link pattern as receipts. Labels on the source
                // bills of each delivery that shares the check row's SortingID are linked to the
                // check ID, with C as the staging alias.
                sb.AppendLine(" DELETE A FROM GoodsLabelBill A INNER JOIN [" + tbRetailCheck + "] B ON A.AccBillType = '" + sGoodsLabelBillType + "' AND A.AccBillNo = " + MAXID.Replace("A.", "B.") + " ");
                sb.AppendLine(" INSERT INTO GoodsLabelBill (LabelNo, AccBillType, AccBillNo, CartonMark, UpdateTime ");
                if (bScanTime)
                {
                    sb.AppendLine("    , ScanTime ");
                }
                sb.AppendLine(" ) ");
                sb.AppendLine(" SELECT A.LabelNo, '" + sGoodsLabelBillType + "', " + MAXID.Replace("A.", "C.") + ", A.CartonMark, GETDATE() ");
                if (bScanTime)
                {
                    sb.AppendLine("    , GETDATE() ");
                }
                sb.AppendLine(" FROM GoodsLabelBill A ");
                sb.AppendLine(" INNER JOIN [Delivery] B ON A.AccBillType = '" + sGoodsLabelSourceBillType + "' AND A.AccBillNo = B.DeliveryID ");
                sb.AppendLine(" INNER JOIN [" + tbRetailCheck + "] C ON B.SortingID = C.SortingID ");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQueryForLog();
                }
                sReturnMessage = "更新自营核销单标签";
                sb.Length = 0;
                // Labels on the new checks get the retail status and the check's customer, and
                // their warehouse is cleared.
                sb.AppendLine(string.Format(" UPDATE A SET A.LabelStatus = {0}, A.Customer_ID = C.Customer_ID, A.Warehouse_No = '' ", GoodsLabel.LabelStatus_Retail));
                sb.AppendLine(" FROM GoodsLabel A ");
                sb.AppendLine(" INNER JOIN GoodsLabelBill B ON A.LabelNo = B.LabelNo ");
                sb.AppendLine(" INNER JOIN [" + tbRetailCheck + "] C ON B.AccBillType = '" + sGoodsLabelBillType + "' AND B.AccBillNo = " + MAXID.Replace("A.", "C.") + " ");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQueryForLog();
                }

            }
            //加盟核销
            var tbRetailCheckL = DatabaseService.NewTempTableName();
            var tbRetailCheckLGoods = DatabaseService.NewTempTableName();
            var tbRetailCheckLDetail = DatabaseService.NewTempTableName();

            sReturnMessage = "生成加盟核销";
            sCheckID = "IDENTITY(INT,1,1)";
            if (bAutoRandomCheckID == true)
            {
                // The random ID uses prefix 'L' here, with the same RowID and ID split as the K
                // prefix.
                sCheckID = "IDENTITY(INT,1,1) AS RowID, 'L' + LEFT(NEWID(),5) + LEFT(NEWID(),4)";
            }
            sb.Length = 0;
            sb.AppendLine("SELECT DISTINCT " + sCheckID + " AS ID,*");
            sb.AppendLine("INTO [" + tbRetailCheckL + "]");
            sb.AppendLine("FROM [" + tbCheck + "] A");
            // Rows whose Mathod is 批发, 加盟 or 代理 form the CheckL family.
            sb.AppendLine("WHERE A.Mathod IN ('批发','加盟','代理') ");
            using (cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                cmd.ExecuteNonQueryForLog();
            }
            DataTable dtRetailCheckL = null;
            using (cmd = db.GetSqlStringCommand("SELECT * FROM [" + tbRetailCheckL + "]"))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                dtRetailCheckL = db.ExecuteDataSet(cmd, trans).Tables[0];
            }
            if (dtRetailCheckL != null && dtRetailCheckL.Rows.Count > 0)
            {
                Tool.CreateIndex(db, conn, trans, sb, tbRetailCheckL, "ID");
                Tool.CreateIndex(db, conn, trans, sb, tbRetailCheckL, "SortingID");
                // The extra index on Customer_id serves the join to Customer in goods staging.
                Tool.CreateIndex(db, conn, trans, sb, tbRetailCheckL, "Customer_id");
                Tool.CreateIndex(db, conn, trans, sb, tbRetailCheckL, "RetailOrderID");
                Tool.CreateIndex(db, conn, trans, sb, tbRetailCheckL, "Manual_ID");
                foreach (DataRow rowprom in dtRetailCheckL.Rows)
                {
                    var sqlProm = string.Format(@"
                DECLARE @s VARCHAR(8000)
                SET @S=''
                SELECT @S=@S+','+ISNULL(PromotionName,'')+CONVERT(VARCHAR(20),DiscountAmount)+ISNULL(GiftItemName,'') FROM KS2_RetailOrderPromotion
                WHERE RetailOrderID=@RetailOrderID
                 UPDATE [{0}] SET REMARK=CAST(ISNULL(REMARK,'') AS VARCHAR(4000))+@S WHERE [ID]=@ID
                ", tbRetailCheckL);
                    using (cmd = db.GetSqlStringCommand(sqlProm))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = trans;
                        db.AddInParameter(cmd, "@RetailOrderID", DbType.String, rowprom["RetailOrderID"].ToString());
                        db.AddInParameter(cmd, "@ID", DbType.String, rowprom["ID"].ToString());
                        cmd.ExecuteNonQueryForLog();
                    }
                }
                sb.Length = 0;
                sb.AppendLine("SELECT DISTINCT SUBSTRING(B.SortingGoodsID,11,LEN(B.SortingGoodsID)) AS CheckGoodsID ,C.ID ,B.Goods_No ,B.Quantity ,B.UnitPrice ,");
                // BalancePrice starts as the customer's MarketPlaceDiscount times UnitPrice, or 0
                // when the discount is null; for example, 0.6 and 100 give 60. The averaging
                // update below overwrites it wherever a matching order line exists.
                sb.AppendLine("       B.Discount ,ISNULL(D.MarketPlaceDiscount,0)*B.UnitPrice AS BalancePrice ,'销售' AS [STATUS]");
                sb.AppendLine("INTO [" + tbRetailCheckLGoods + "]");
                sb.AppendLine("FROM Sorting A");
                sb.AppendLine("INNER JOIN SortingGoods B ON A.SortingID=B.SortingID");
                sb.AppendLine("INNER JOIN [" + tbRetailCheckL + "] C ON A.SortingID=C.SortingID");
                sb.AppendLine("INNER JOIN Customer D ON C.Customer_id=D.Customer_id");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQueryForLog();
                }
                sb.Length = 0;
                sb.AppendLine("SELECT DISTINCT E.ID,SUBSTRING(C.SortingGoodsID,11,LEN(C.SortingGoodsID)) AS CheckGoodsID");
                sb.AppendLine("	,D.ColorID,D.Long," + SizeField.GetSizeField(intSizeCount, "", ""));
                sb.AppendLine("INTO [" + tbRetailCheckLDetail + "]");
                sb.AppendLine("FROM Sorting A");
                sb.AppendLine("INNER JOIN SortingGoods C ON A.SortingID=C.SortingID");
                sb.AppendLine("INNER JOIN SortingDetail D ON C.SortingGoodsID=D.SortingGoodsID");
                sb.AppendLine("INNER JOIN [" + tbRetailCheckL + "] E ON A.SortingID=E.SortingID");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQueryForLog();
                }

                sb.Clear();
                // This applies the same quantity-weighted average price rule as the Check family,
                // against the CheckL staging tables.
                sb.AppendLine(" Update A");
                sb.AppendLine(" Set a.UnitPrice=b.pice");
                sb.AppendLine(" , a.BalancePrice=b.pice");
                sb.AppendLine(" From [" + tbRetailCheckLGoods + "] A");
                sb.AppendLine("INNER JOIN [" + tbRetailCheckL + "] C ON A.ID=C.ID");
                sb.AppendLine(" INNER JOIN (");
                sb.AppendLine(" SELECT ");
                sb.AppendLine("      B.RetailOrderID, B.Goods_No,SUM(ISNULL(B.DiscountPrice * B.Quantity,0))/(CASE WHEN ISNULL(SUM(B.Quantity),0)=0 THEN 1 ELSE SUM(B.Quantity) END) pice");
                sb.AppendLine(" FROM KS2_RetailOrderGoods B ");
                sb.AppendLine(" INNER JOIN [" + tbRetailCheckL + "] T ON B.RetailOrderID = T.RetailOrderID");
                sb.AppendLine(" WHERE 1=1");
                sb.AppendLine(" And Exists(select 1 from KS2_SortingTemp c Where c.RetailOrderID=B.RetailOrderID and c.KBAutoID=b.AutoID)");
                sb.AppendLine(" GROUP BY b.Goods_No,b.RetailOrderID");
                sb.AppendLine("            ) B on B.RetailOrderID=C.RetailOrderID and A.Goods_No=b.Goods_No");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQueryForLog();
                }
                //--防止锁Check表               
                sb.Length = 0;
                // This is the no-op write used for the Check family, applied to CheckL before its
                // IDs are taken.
                sb.AppendLine("UPDATE [CheckL] SET CheckID=CheckID");
                sb.AppendLine("WHERE CheckID=(SELECT TOP 1 CheckID from [CheckL])");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQueryForLog();
                }
                if (bAutoRandomCheckID == true)
                {
                    MAXID = "A.ID";
                }
                else
                {
                    // The seed here comes from CheckL.CheckID with prefix L, so CheckL numbers are
                    // drawn apart from Check numbers.
                    GetMaxID(conn, cmd, db, trans, Zone, "L", out MAXID, "CheckL", "CheckID");
                    MAXID = "dbo.Get_MaxBillID('L','" + MAXID + "',A.ID)";
                }
                var tbRetailCheckLBill = DatabaseService.NewTempTableName();
                sb.Length = 0;
                // As in the Check family, this list is built before the header insert, because
                // afterwards the NOT EXISTS test against CheckL would exclude every row.
                sb.AppendLine("SELECT ID INTO [" + tbRetailCheckLBill + "] FROM [" + tbRetailCheckL + "] A ");
                sb.AppendLine("WHERE NOT EXISTS (SELECT Manual_ID FROM [CheckL] B WHERE A.Manual_ID=B.Manual_ID)");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQueryForLog();
                }
                sb.Length = 0;
                sb.AppendLine("INSERT INTO [CheckL] (CheckID,Customer_ID,CheckDate,Modi_Date,Operator,Posted");
                sb.AppendLine("     ,PostedDate,PostUser,Manual_ID,CheckTime,Remark,Input_Date,VIP_Card,RetailOrderID)");
                sb.AppendLine("SELECT " + MAXID + ",Customer_ID,CheckDate,Modi_Date,Operator,Posted");
                sb.AppendLine("     ,PostedDate,PostUser,Manual_ID,CheckTime,Remark,Input_Date,VIP_Card,RetailOrderID");
                sb.AppendLine("FROM [" + tbRetailCheckL + "] A");
                sb.AppendLine("WHERE NOT EXISTS (SELECT Manual_ID FROM [CheckL] B WHERE A.Manual_ID=B.Manual_ID)");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQueryForLog();
                }
                sb.Length = 0;
                sb.AppendLine("INSERT INTO CheckLGoods (CheckGoodsID,CheckID,Goods_No,Quantity,UnitPrice,Discount,DiscountPrice,pre_discountprice,BalancePrice,[STATUS])");
                sb.AppendLine("SELECT " + MAXID + "+A.CheckGoodsID," + MAXID + ",A.Goods_No,A.Quantity,A.UnitPrice,A.Discount,A.UnitPrice,A.UnitPrice,A.BalancePrice,[STATUS]");
                sb.AppendLine("FROM [" + tbRetailCheckLGoods + "] A");
                sb.AppendLine("INNER JOIN [" + tbRetailCheckLBill + "] B ON A.ID=B.ID");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQueryForLog();
                }
                sb.Length = 0;
                sb.AppendLine("INSERT INTO CheckLDetail (CheckGoodsID,ColorId,Long," + SizeField.GetSizeFieldForInsert(intSizeCount, "") + ")");
                sb.AppendLine("SELECT " + MAXID + "+A.CheckGoodsID,A.ColorId,A.Long," + SizeField.GetSizeField(intSizeCount, "", ""));
                sb.AppendLine("FROM [" + tbRetailCheckLDetail + "] A");
                sb.AppendLine("INNER JOIN [" + tbRetailCheckLBill + "] B ON A.ID=B.ID");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQueryForLog();
                }
                // Payments for CheckL bills also go to CheckPay, keyed by CheckL IDs and using the
                // same default-payment rule.
                sb.Length = 0;
                sb.AppendLine(";WITH cteData ");
                sb.AppendLine("AS (");
                sb.AppendLine("      SELECT CheckID,SUM(ISNULL(DiscountPrice,0) * ISNULL(Quantity,0)) AS Amount");
                sb.AppendLine("    FROM CheckLGoods A");
                sb.AppendLine("    INNER JOIN [" + tbRetailCheckLBill + "] B ON A.CheckID=" + MAXID.Replace("A.", "B."));
                sb.AppendLine("    GROUP BY CheckID");
                sb.AppendLine(")");
                sb.AppendLine(",cteRetailPayment ");
                sb.AppendLine("AS (");
                sb.AppendLine("    SELECT TOP 1 PaymentID ");
                sb.AppendLine("    FROM RetailPayment ");
                sb.AppendLine("    WHERE ISNULL(SetDefault,0) = 1 ");
                sb.AppendLine(")");
                sb.AppendLine("INSERT INTO CheckPay(CheckID,PaymentID,PayMoney,Balance)");
                sb.AppendLine("SELECT A.CheckID,B.PaymentID,A.Amount,0");
                sb.AppendLine("FROM cteData A, cteRetailPayment B ");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQueryForLog();
                }
                //将核销单中的标签状态更新为相应的状态
                sReturnMessage = "生成加盟核销单标签";
                sGoodsLabelSourceBillType = GoodsLabel.GetGoodsLabelBillName(GoodsLabel.GoodsLabelBill.渠道确认);
                sGoodsLabelBillType = GoodsLabel.GetGoodsLabelBillName(GoodsLabel.GoodsLabelBill.核销单);

                sb.Length = 0;
                // Label links are rebuilt as in the Check family, keyed by CheckL IDs through the
                // rewritten alias.
                sb.AppendLine(" DELETE A FROM GoodsLabelBill A INNER JOIN [" + tbRetailCheckL + "] B ON A.AccBillType = '" + sGoodsLabelBillType + "' AND A.AccBillNo = " + MAXID.Replace("A.", "B.") + " ");
                sb.AppendLine(" INSERT INTO GoodsLabelBill (LabelNo, AccBillType, AccBillNo, CartonMark, UpdateTime ");
                if (bScanTime)
                {
                    sb.AppendLine("    , ScanTime ");
                }
                sb.AppendLine(" ) ");
                sb.AppendLine(" SELECT A.LabelNo, '" + sGoodsLabelBillType + "', " + MAXID.Replace("A.", "C.") + ", A.CartonMark, GETDATE() ");
                if (bScanTime)
                {
                    sb.AppendLine("    , GETDATE() ");
                }
                sb.AppendLine(" FROM GoodsLabelBill A ");
                sb.AppendLine(" INNER JOIN [Delivery] B ON A.AccBillType = '" + sGoodsLabelSourceBillType + "' AND A.AccBillNo = B.DeliveryID ");
                sb.AppendLine(" INNER JOIN [" + tbRetailCheckL + "] C ON B.SortingID = C.SortingID ");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQueryForLog();
                }
                sReturnMessage = "更新加盟核销单标签";
                sb.Length = 0;
                // Labels on the new CheckL bills get the retail status and the check's customer,
                // and their warehouse is cleared.
                sb.AppendLine(string.Format(" UPDATE A SET A.LabelStatus = {0}, A.Customer_ID = C.Customer_ID, A.Warehouse_No = '' ", GoodsLabel.LabelStatus_Retail));
                sb.AppendLine(" FROM GoodsLabel A ");
                sb.AppendLine(" INNER JOIN GoodsLabelBill B ON A.LabelNo = B.LabelNo ");
                sb.AppendLine(" INNER JOIN [" + tbRetailCheckL + "] C ON B.AccBillType = '" + sGoodsLabelBillType + "' AND B.AccBillNo = " + MAXID.Replace("A.", "C.") + " ");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQueryForLog();
                }
            }
        }
    }
}
