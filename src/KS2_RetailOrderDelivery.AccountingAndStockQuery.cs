/*
 * Posts accounting entries for a batch of deliveries and collects stock shortfalls before stock is
 * taken. ProcessAccount reads the deliveries listed in a caller-named table and finds each retail
 * order's distributor. It uses the order's customer link when the sale type is 0 and the vn_Check
 * rows otherwise. It then posts receivable or payable entries for each level returned by the
 * channel tree, and commission entries when the commission procedure exists. Under version 3.0
 * each entry is a flat AccountingList row; otherwise an Accounting header and its AccountingList
 * details share one new GUID. CheckStock and CheckCustomerStock build a result table per warehouse
 * or shop whose AllowMinusStock flag is 0 or NULL.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Kingshop.NewDal;
using System.Data.SqlClient;
using Torvoza.Core;
using Torvoza.Common.Dal;
using Torvoza.DataTableEx;
using Torvoza.Kingshop.Dal.Picking;
using Torvoza.Fgs.DAL.Common;
using Torvoza.Kingshop.Commons;

namespace Torvoza.Kingshop.NewDal
{
    public partial class KS2_RetailOrderDelivery
    {

        /// <summary>
        /// 记账
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="tran"></param>
        /// <param name="TbDeliveryTabble"></param>
        public void ProcessAccount(Database db, DbConnection conn, DbTransaction tran, string TbDeliveryTabble)
        {
            // The deliveries are first copied into a DataTable, so the reader is closed before the
            // per-delivery commands run. With SqlClient and no multiple active result sets, an
            // open reader would block any other command on this connection.
            DbCommand cmdData = null;
            DataTable dtData = new DataTable();

            dtData.Columns.Add("DeliveryID", typeof(string));
            dtData.Columns.Add("Warehouse_No", typeof(string));
            dtData.Columns.Add("Customer_ID", typeof(string));
            dtData.Columns.Add("PriceType", typeof(string));
            dtData.Columns.Add("RetailOrderID", typeof(string));

            StringBuilder sqlForData = new StringBuilder();
            sqlForData.Length = 0;
            sqlForData.AppendLine("SELECT A.DeliveryID, B.Warehouse_No, B.Customer_ID, B.Mode As PriceType, B.RetailOrderID");
            // The INNER JOIN drops any DeliveryID in the caller's table that has no Delivery row,
            // so such IDs post nothing.
            sqlForData.AppendLine("FROM [" + TbDeliveryTabble + "] A");
            sqlForData.AppendLine("     INNER JOIN Delivery B ON A.DeliveryID = B.DeliveryID");

            cmdData = db.GetSqlStringCommand(sqlForData.ToString());
            cmdData.Connection = conn;
            cmdData.Transaction = tran;
            using (IDataReader sdr = cmdData.ExecuteReader())
            {
                while (sdr.Read())
                {
                    DataRow drData = dtData.NewRow();
                    drData["DeliveryID"] = ConvertService.ConvertToString(sdr["DeliveryID"]);
                    drData["Warehouse_No"] = ConvertService.ConvertToString(sdr["Warehouse_No"]);
                    drData["Customer_ID"] = ConvertService.ConvertToString(sdr["Customer_ID"]);
                    // The price type is trimmed because ProccessAccountByDeliveryID compares it
                    // with exact literals in a switch. Padding from a fixed-width column would
                    // send every row to the MaiPrice default.
                    drData["PriceType"] = ConvertService.ConvertToString(sdr["PriceType"]).Trim();
                    drData["RetailOrderID"] = ConvertService.ConvertToString(sdr["RetailOrderID"]);

                    dtData.Rows.Add(drData);
                }
            }
            dtData.AcceptChanges();

            //是否存在扣点计算
            bool isHasCommission = Tool.ExistsProcedure("p_GetChannelCommissionForWareDelivery");

            // The commission procedure is looked up once before the loop. Each delivery then gets
            // its main entries first and its commission entries after them, all in the caller's
            // transaction.
            foreach (DataRow dr in dtData.Rows)
            {
                string retailOrderId = ConvertService.ConvertToString(dr["RetailOrderID"]);
                string warehouse_No = ConvertService.ConvertToString(dr["Warehouse_No"]);
                string customer_ID = ConvertService.ConvertToString(dr["Customer_ID"]);
                string priceType = ConvertService.ConvertToString(dr["PriceType"]);
                string deliveryId = ConvertService.ConvertToString(dr["DeliveryID"]);

                //获取该零售单对应的分销商编号
                string saleCustomer_ID = GetSaleCustomer_ID(db, conn, tran, retailOrderId);

                //直接使用零售单对应的分销商记账
                ProccessAccountByDeliveryID(db, conn, tran, retailOrderId, warehouse_No, priceType, string.Empty, deliveryId, saleCustomer_ID);

                //记录调拨的扣点信息
                if (isHasCommission)
                {
                    // Commission rows are keyed by the same distributor and sending warehouse that
                    // the main entries used for this delivery.
                    ProcessAccountChannelCommissionByDeliveryID(db, conn, tran, deliveryId, priceType, saleCustomer_ID, warehouse_No);
                }
            }
        }

        /// <summary>
        /// 对仓库单记录 渠道扣点 数据
        /// 
        /// 1.   首先对渠道返点进行预计算，制作临时表
        /// 2.   考虑到V30和V20的会计分录表设定不尽相同
        ///      分别插入Accouting 或 AccountingList表
        /// </summary>        
        public void ProcessAccountChannelCommissionByDeliveryID(Database db, DbConnection conn, DbTransaction tran,
                                    string deliveryId, string priceType, string saleCustomer_ID, string sendWarehouse_No)
        {
            // The procedure gets this new name as @DataTable. The statements below read BillID,
            // AccountingType, Customer_ID and Amount from a table of that name, so the procedure
            // must create and fill it on this same connection.
            string tbTempAccountName = DatabaseService.NewTempTableName();
            DbCommand cmd = db.GetStoredProcCommand("p_GetChannelCommissionForWareDelivery");
            db.AddInParameter(cmd, "@DeliveryID", DbType.AnsiString, deliveryId);
            db.AddInParameter(cmd, "@SaleCustomer_ID", DbType.AnsiString, saleCustomer_ID);
            db.AddInParameter(cmd, "@SendWarehouse_No", DbType.AnsiString, sendWarehouse_No);
            db.AddInParameter(cmd, "@DataTable", DbType.AnsiString, tbTempAccountName);

            // CommandTimeout is in seconds, so 30000 allows the procedure about 8 hours 20 minutes
            // before the call fails.
            cmd.CommandTimeout = 30000;
            cmd.Connection = conn;
            cmd.Transaction = tran;
            cmd.ExecuteNonQuery();

            #region 渠道计算
            if (KS2_Commons.IsVersion30())
            {
                // This reuses the shared sb field.
                this.sb.Length = 0;
                // Each commission row with a nonzero amount becomes one flat AccountingList row.
                // Goods_No is empty and price and quantity are 0, so only Amount carries the
                // value. Rows with a NULL or 0 amount are skipped.
                this.sb.AppendLine("INSERT INTO AccountingList( ModuleID, BillID, AccountingType, RegistrationID, Goods_No, PriceType, Price, Quantity, Amount )");
                this.sb.AppendLine("SELECT @ModuleID, BillID, AccountingType, Customer_ID, @Goods_No, @PriceType, 0, 0, Amount");
                this.sb.AppendLine("FROM [" + tbTempAccountName + "]");
                this.sb.AppendLine("WHERE ISNULL(Amount,0) <> 0 ");
                //执行SQL语句
                cmd = db.GetSqlStringCommand(this.sb.ToString());
                // The ModuleID "ChannelCommission" sets these rows apart from the 'Delivery' rows
                // that ProccessAccountByDeliveryID writes for the same bill.
                db.AddInParameter(cmd, "@ModuleID", DbType.AnsiString, "ChannelCommission");
                db.AddInParameter(cmd, "@Goods_No", DbType.AnsiString, string.Empty);
                db.AddInParameter(cmd, "@PriceType", DbType.AnsiString, priceType);
                cmd.Connection = conn;
                cmd.Transaction = tran;
                cmd.ExecuteNonQuery();
            }
            else
            {
                DataTable tbAccountList = null;
                // Each distinct BillID, AccountingType and Customer_ID group becomes one header
                // with its own details. For example, temp rows (B1,1,C1,10), (B1,1,C1,5) and
                // (B1,2,C2,7) give two headers, and the first one gets two detail rows with
                // amounts 10 and 5.
                using (DbCommand cmdSqlAccountList = db.GetSqlStringCommand("SELECT DISTINCT BillID,AccountingType,Customer_ID FROM [" + tbTempAccountName + "] WHERE 1=1 AND ISNULL(Amount,0) <> 0"))
                {
                    cmdSqlAccountList.Connection = conn;
                    cmdSqlAccountList.Transaction = tran;
                    tbAccountList = db.ExecuteDataSet(cmdSqlAccountList, tran).Tables[0];
                }
                // When no nonzero amount exists, nothing is written under this layout.
                if (tbAccountList != null &&
                    tbAccountList.Rows.Count > 0)
                {
                    //循环记录数据
                    foreach (DataRow rowAccountList in tbAccountList.Rows)
                    {
                        //往会计科目记录表插入数据
                        string strBillID = ConvertService.ConvertToString(rowAccountList["BillID"]);
                        string strAccountingType = ConvertService.ConvertToString(rowAccountList["AccountingType"]);
                        string strCustomerID = ConvertService.ConvertToString(rowAccountList["Customer_ID"]);
                        StringBuilder sql = new StringBuilder();
                        sql.Clear();
                        //往会计科目记录主表插入数据
                        sql.AppendLine(" INSERT  INTO Accounting ( AccountingID, ModuleID, BillID, AccountingType, RegistrationID, PriceType)");
                        // This is the header row: one per group, carrying the registration
                        // customer and the price type.
                        sql.AppendLine(" SELECT @AccountingID,@ModuleID,@BillID,@AccountingType,@Customer_ID,@PriceType");
                        //往会计科目记录明细表插入数据
                        sql.AppendLine(" INSERT  INTO AccountingList ( AccountingID, Goods_No, Price, Quantity, Amount)");
                        // The detail rows are filtered on the same three keys, so each header gets
                        // only the amounts of its own group.
                        sql.AppendLine("SELECT @AccountingID,@Goods_No, 0, 0, Amount");
                        sql.AppendLine("FROM [" + tbTempAccountName + "]");
                        sql.AppendLine("WHERE ISNULL(Amount,0) <> 0 ");
                        sql.AppendLine("  AND BillID=@BillID");
                        sql.AppendLine("  AND AccountingType=@AccountingType");
                        sql.AppendLine("  AND Customer_ID=@Customer_ID");
                        //执行SQL语句
                        cmd = db.GetSqlStringCommand(sql.ToString());
                        db.AddInParameter(cmd, "@ModuleID", DbType.AnsiString, "ChannelCommission");
                        // A new GUID for each group ties the header to its details, because both
                        // INSERTs run in one batch with the same @AccountingID.
                        db.AddInParameter(cmd, "@AccountingID", DbType.AnsiString, Guid.NewGuid().ToString());
                        db.AddInParameter(cmd, "@BillID", DbType.AnsiString, strBillID);
                        db.AddInParameter(cmd, "@AccountingType", DbType.AnsiString, strAccountingType);
                        db.AddInParameter(cmd, "@Customer_ID", DbType.AnsiString, strCustomerID);
                        db.AddInParameter(cmd, "@Goods_No", DbType.AnsiString, string.Empty);
                        db.AddInParameter(cmd, "@PriceType", DbType.AnsiString, priceType);
                        cmd.Connection = conn;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// 获取零售单对应的分销商
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="tran"></param>
        /// <param name="retailOrderId"></param>
        /// <returns>分销商编号</returns>
        private string GetSaleCustomer_ID(Database db, DbConnection conn, DbTransaction tran, string retailOrderId)
        {
            // A NULL SaleTypeID is read as 0 and so takes the online path.
            string strSelect = @"SELECT ISNULL(SaleTypeID,0) FROM [KS2_RetailOrder] WHERE RetailOrderID = @RetailOrderID";
            DbCommand cmd = db.GetSqlStringCommand(strSelect);
            db.AddInParameter(cmd, "@RetailOrderID", DbType.AnsiString, retailOrderId);
            cmd.Connection = conn;
            cmd.Transaction = tran;
            int saleTypeID = ConvertService.ConvertToInt(cmd.ExecuteScalar());

            string strCustomerID = string.Empty;
            // Only a sale type of 0 uses the retail order's own customer link. Any other value
            // looks up the customer through the vn_Check rows that reference the order.
            if (saleTypeID == 0)
            {
                //线上模式
                strCustomerID = GetSaleCustomerIDByOnLine(db, conn, tran, retailOrderId);
            }
            else
            {
                //线下模式
                strCustomerID = GetSaleCustomerIDByPreSale(db, conn, tran, retailOrderId);
            }

            // An empty result makes ProccessAccountByDeliveryID skip posting for this delivery
            // entirely.
            return strCustomerID;
        }

        /// <summary>
        /// 单据记账
        /// </summary>
        private void ProccessAccountByDeliveryID(Database db, DbConnection conn, DbTransaction tran
            , string retailOrderId, string warehouse_No, string priceType
            , string tbGoods, string deliveryId, string saleCustomer_ID)
        {
            // Version 3.0 uses a flat AccountingList without headers. That path is handled
            // separately, and the return keeps the header-and-detail code below from running as
            // well.
            if (Torvoza.Kingshop.Commons.KS2_Commons.IsVersion30())
            {
                this.ProccessAccountByDeliveryID30(db, conn, tran
                    , retailOrderId, warehouse_No, priceType
                    , tbGoods, deliveryId, saleCustomer_ID);

                return;
            }

            #region 零售应收

            string strSQL = string.Empty;
            //存在分销商
            if (!string.IsNullOrEmpty(saleCustomer_ID))
            {
                // Each returned row gives an AccountingName and a Customer_ID. Each one becomes
                // one accounting entry for this delivery, registered to that customer.
                DataSet dsTree = Torvoza.Fgs.DAL.Customer.SelectParentChannel(db
                    , conn, tran
                    , warehouse_No, saleCustomer_ID
                    , 1, "");//加1:订单分销商往上走一级，收取线上毛利 

                // A null result or a result without tables posts nothing for this delivery.
                if (dsTree != null)
                {
                    if (dsTree.Tables.Count > 0)
                    {
                        //获取唯一订单商品价格
                        string tbOrigPrice = DatabaseService.NewTempTableName();
                        // DISTINCT keeps one row per goods and price pair; the LEFT JOIN below
                        // matches each goods line to its own price, so a goods at two unit prices
                        // is posted once at each.
                        strSQL = String.Format("SELECT DISTINCT Goods_No, UnitPrice INTO [{0}]"
                                            + " FROM [DeliveryGoods] WHERE DeliveryID = @DeliveryID"
                                            , tbOrigPrice);
                        // This temp table is filled once per delivery and reused by every channel
                        // row in the loop below.
                        DbCommand cmd = db.GetSqlStringCommand(strSQL);
                        db.AddInParameter(cmd, "@DeliveryID", DbType.AnsiString, deliveryId);
                        cmd.Connection = conn;
                        cmd.Transaction = tran;
                        Tool.ExecuteNonQueryForLog(cmd);

                        // Only the first table of the channel result is read, and each of its rows
                        // produces one header and its detail rows.
                        foreach (DataRow dr in dsTree.Tables[0].Rows)
                        {
                            string accountingName = ConvertService.ConvertToString(dr["AccountingName"]).Trim();
                            string customer_id = ConvertService.ConvertToString(dr["Customer_ID"]).Trim();
                            //1:应收，2：应付
                            int accountingType = accountingName == "应收增加" ? 1 : 2;
                            // Each channel row gets a fresh AccountingID, so every customer's
                            // entry has its own header.
                            string accountingId = Guid.NewGuid().ToString();

                            // The order's own distributor is charged at the delivery's own unit
                            // prices. Every other level in the tree is charged from a price list
                            // for that customer, picked by the price type.
                            if (customer_id.Equals(saleCustomer_ID, StringComparison.OrdinalIgnoreCase))
                            {
                                // Both INSERTs go in one command, so the header and its details
                                // are written together. Example: goods G1 with 2 at 50 and 1 at 60
                                // gives detail rows of price 50, quantity 2, amount 100, and price
                                // 60, quantity 1, amount 60.
                                strSQL = String.Format(@"

                                         INSERT  INTO Accounting ( AccountingID, ModuleID, BillID, AccountingType, RegistrationID, PriceType)
                                         SELECT  @AccountingID, 'Delivery', @DeliveryID, @AccountingType, @RegistrationID, @PriceType
                                         
                                         INSERT  INTO AccountingList ( AccountingID, Goods_No, Price, Quantity, Amount)
                                         SELECT  @AccountingID, B.Goods_No, ISNULL(C.{1},0), SUM(ISNULL(B.Quantity,0)), SUM(ISNULL(B.Quantity,0)*ISNULL(C.{1},0))
                                         FROM [Delivery] A
                                         INNER JOIN DeliveryGoods B ON A.DeliveryID = B.DeliveryID
                                         LEFT  JOIN [{0}] C ON B.Goods_No = C.Goods_No AND B.UnitPrice = C.{1}
                                         WHERE A.DeliveryID = @DeliveryID
                                         GROUP BY A.DeliveryID, B.Goods_No, C.{1}"
                                         , tbOrigPrice, "UnitPrice");
                            }
                            else
                            {
                                // The returned table name is joined on Goods_No and read for the
                                // column chosen below. That table must therefore hold the goods
                                // listed in tbOrigPrice with a column for each price type.
                                string tbPrice = Torvoza.Fgs.DAL.Price.GetPriceTableByBatch(db, tran, customer_id, tbOrigPrice);
                                string priceCol = string.Empty;

                                // Any price type not listed, including an empty one, falls to
                                // MaiPrice, the same as 买断.
                                switch (priceType)
                                {
                                    case "补货": //补货
                                        priceCol = "BuPrice";
                                        break;
                                    case "铺货": //铺货
                                        priceCol = "PuPrice";
                                        break;
                                    case "期货": //期货
                                        priceCol = "QiPrice";
                                        break;
                                    case "买断": //买断
                                        priceCol = "MaiPrice";
                                        break;
                                    default:
                                        priceCol = "MaiPrice";
                                        break;
                                }

                                // The join here is on Goods_No only. Goods missing from the price
                                // table still post their quantity, with price and amount forced to
                                // 0 by ISNULL. Example: G1 with quantity 3 and a BuPrice of 40
                                // under 补货 gives price 40 and amount 120.
                                strSQL = string.Format(@"

                                         INSERT  INTO Accounting ( AccountingID, ModuleID, BillID, AccountingType, RegistrationID, PriceType)
                                         SELECT  @AccountingID, 'Delivery', @DeliveryID, @AccountingType, @RegistrationID, @PriceType
                                         
                                         INSERT  INTO AccountingList ( AccountingID, Goods_No, Price, Quantity, Amount)
                                         SELECT  @AccountingID, B.Goods_No, ISNULL(C.{1},0), SUM(ISNULL(B.Quantity,0)), SUM(ISNULL(B.Quantity,0)*ISNULL(C.{1},0))
                                         FROM [Delivery] A
                                         INNER JOIN DeliveryGoods B ON A.DeliveryID = B.DeliveryID
                                         LEFT  JOIN [{0}] C ON B.Goods_No = C.Goods_No
                                         WHERE A.DeliveryID = @DeliveryID
                                         GROUP BY A.DeliveryID, B.Goods_No, C.{1}", tbPrice, priceCol);
                            }

                            // The same parameter set is bound for both SQL forms, so either form
                            // finds every name it uses.
                            cmd = db.GetSqlStringCommand(strSQL);
                            db.AddInParameter(cmd, "@AccountingID", DbType.AnsiString, accountingId);
                            db.AddInParameter(cmd, "@ModuleID", DbType.AnsiString, "Delivery");
                            db.AddInParameter(cmd, "@DeliveryID", DbType.AnsiString, deliveryId);
                            db.AddInParameter(cmd, "@AccountingType", DbType.Int32, accountingType);
                            db.AddInParameter(cmd, "@RegistrationID", DbType.AnsiString, customer_id);
                            db.AddInParameter(cmd, "@PriceType", DbType.AnsiString, priceType);
                            cmd.Connection = conn;
                            cmd.Transaction = tran;
                            Tool.ExecuteNonQueryForLog(cmd);
                        }
                    }
                }
            }
            #endregion

        }

        /// <summary>
        /// This is the version 3.0 form of the receivable posting. It writes one AccountingList row
        /// per goods and price for each channel level, and ModuleID, BillID and RegistrationID sit
        /// on that row instead of in a header. Every level is priced at the delivery's own unit
        /// prices; no price list is looked up.
        /// </summary>
        private void ProccessAccountByDeliveryID30(Database db, DbConnection conn, DbTransaction tran
          , string retailOrderId, string warehouse_No, string priceType, string tbGoods
          , string deliveryId, string saleCustomer_ID)
        {
            #region 零售应收

            string strSQL = string.Empty;
            //存在分销商
            if (!string.IsNullOrEmpty(saleCustomer_ID))
            {
                DataSet dsTree = Torvoza.Fgs.DAL.Customer.SelectParentChannel(db
                    , conn, tran
                    , warehouse_No, saleCustomer_ID
                    , 1, "");//加1:订单分销商往上走一级，收取线上毛利 
                if (dsTree != null)
                {
                    if (dsTree.Tables.Count > 0)
                    {
                        //获取唯一订单商品价格
                        string tbOrigPrice = DatabaseService.NewTempTableName();
                        // A new temp table is filled with each distinct goods and unit price of
                        // this delivery, and the join below reads its prices back.
                        strSQL = String.Format("SELECT DISTINCT Goods_No,UnitPrice INTO [{0}]"
                                                    + " FROM [DeliveryGoods] WHERE DeliveryID = @DeliveryID"
                                                    , tbOrigPrice);

                        DbCommand cmd = db.GetSqlStringCommand(strSQL);
                        db.AddInParameter(cmd, "@DeliveryID", DbType.AnsiString, deliveryId);
                        cmd.Connection = conn;
                        cmd.Transaction = tran;
                        Tool.ExecuteNonQueryForLog(cmd);

                        // Each channel row gives a full set of goods rows for its customer, so two
                        // levels produce two copies of the goods lines with different
                        // AccountingType or RegistrationID values.
                        foreach (DataRow dr in dsTree.Tables[0].Rows)
                        {
                            string accountingName = ConvertService.ConvertToString(dr["AccountingName"]).Trim();
                            string customer_id = ConvertService.ConvertToString(dr["Customer_ID"]).Trim();
                            //1:应收，2：应付
                            int accountingType = accountingName == "应收增加" ? 1 : 2;

                            // Rows are grouped by goods and unit price. For example, G1 with 2 at
                            // 50 and 1 at 60 gives rows of (50, 2, 100) and (60, 1, 60).
                            strSQL = String.Format(@"
                                         INSERT INTO AccountingList( ModuleID, BillID, AccountingType, RegistrationID, PriceType, Goods_No, Price, Quantity, Amount)
                                         SELECT @ModuleID, A.DeliveryID, @AccountingType, @RegistrationID, @PriceType, B.Goods_No, ISNULL(C.{1},0), SUM(B.Quantity), SUM(ISNULL(B.Quantity,0)*ISNULL(C.{1},0))
                                         FROM [Delivery] A
                                              INNER JOIN DeliveryGoods B ON A.DeliveryID = B.DeliveryID
                                              LEFT  JOIN [{0}] C ON B.Goods_No = C.Goods_No AND B.UnitPrice = C.{1}
                                         WHERE A.DeliveryID = @DeliveryID
                                         GROUP BY A.DeliveryID, B.Goods_No, C.{1}"
                                                     , tbOrigPrice, "UnitPrice");

                            cmd = db.GetSqlStringCommand(strSQL);
                            // ModuleID is a parameter here, while the non-3.0 form writes
                            // 'Delivery' as a literal.
                            db.AddInParameter(cmd, "@ModuleID", DbType.AnsiString, "Delivery");
                            db.AddInParameter(cmd, "@DeliveryID", DbType.AnsiString, deliveryId);
                            db.AddInParameter(cmd, "@AccountingType", DbType.Int32, accountingType);
                            db.AddInParameter(cmd, "@RegistrationID", DbType.AnsiString, customer_id);
                            db.AddInParameter(cmd, "@PriceType", DbType.AnsiString, priceType);
                            cmd.Connection = conn;
                            cmd.Transaction = tran;
                            Tool.ExecuteNonQueryForLog(cmd);
                        }
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// 获取线上折扣渠道编号 -- 没有单据时包括虚零售
        /// </summary>
        private string GetSaleCustomerIDByOnLine(Database db, DbConnection conn
                , DbTransaction tran, string retailOrderId)
        {
            string strCustomerID = string.Empty;
            // The order's KSCustomer_ID is mapped to a Customer_ID through KS2_Customer.
            // ExecuteScalar returns the first column of the first row.
            string strSQL = @"
                           SELECT B.Customer_ID
                           FROM KS2_RetailOrder A
                                INNER JOIN KS2_Customer B ON A.KSCustomer_ID = B.KSCustomer_ID
                           WHERE A.RetailOrderID = @RetailOrderID";
            DbCommand cmd = db.GetSqlStringCommand(strSQL);
            db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderId);
            cmd.Connection = conn;
            cmd.Transaction = tran;
            // The ID is trimmed because the caller compares it case-insensitively with the trimmed
            // channel-tree Customer_ID. Padding would make the distributor fail to match itself.
            strCustomerID = ConvertService.ConvertToString(cmd.ExecuteScalar()).Trim();
            return strCustomerID;
        }

        /// <summary>
        /// 获取第多少级销售渠道编号
        /// </summary>
        private string GetSaleCustomerIDByPreSale(Database db, DbConnection conn
                                                , DbTransaction tran
                                                , string retailOrderId)
        {
            string strCustomerID = string.Empty;
            // Picks the customer of a vn_Check that has a goods line for this retail order. If
            // several checks match, ExecuteScalar takes the first row returned, and with no ORDER
            // BY that row is not fixed.
            string strSQL = @"
                           SELECT Customer_ID FROM [vn_Check] 
                           WHERE EXISTS( SELECT 1 FROM [vn_CheckGoods] 
                                    WHERE [vn_CheckGoods].RetailOrderID = @RetailOrderID 
                                      AND [vn_Check].CheckID = [vn_CheckGoods].CheckID )";
            DbCommand cmd = db.GetSqlStringCommand(strSQL);
            db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderId);
            cmd.Connection = conn;
            cmd.Transaction = tran;
            strCustomerID = ConvertService.ConvertToString(cmd.ExecuteScalar()).Trim();
            return strCustomerID;
        }

        /// <summary>
        /// 检查仓库库存
        /// </summary>
        private DataTable CheckStock(Database db, DbConnection conn, ref StringBuilder sb, string tbSortingID)
        {
            // The result has one row per goods line reported for a warehouse. DifferentQty is
            // computed by the DataTable itself, with NULLs counted as 0; for example, ImportQty 5
            // and CurrentQty 3 give 2.
            DataTable dt = new DataTable();
            dt.Columns.Add("仓库编号", typeof(string));
            dt.Columns.Add("Goods_No", typeof(string));
            dt.Columns.Add("Goods_Name", typeof(string));
            dt.Columns.Add("ColorID", typeof(string));
            dt.Columns.Add("Color", typeof(string));
            dt.Columns.Add("Long", typeof(string));
            dt.Columns.Add("Size", typeof(string));
            dt.Columns.Add("ImportQty", typeof(int));
            dt.Columns.Add("CurrentQty", typeof(int));
            dt.Columns.Add("DifferentQty", typeof(int), "ISNULL(ImportQty,0) - ISNULL(CurrentQty,0)");

            // sb is passed by ref and reset here. GetNegativeStockGoods receives the same builder,
            // so its contents after this method belong to the last call.
            sb.Length = 0;
            // Only warehouses used by the sortings in tbSortingID, and whose AllowMinusStock is 0
            // or NULL, are checked.
            sb.AppendLine("SELECT DISTINCT A.Warehouse_No");
            // NOLOCK reads may see rows that are not yet committed.
            sb.AppendLine("  FROM Sorting A WITH(NOLOCK)");
            sb.AppendLine(" INNER JOIN Warehouse B ON A.Warehouse_No = B.Warehouse_No");
            sb.AppendLine(" WHERE EXISTS(SELECT 1 FROM [" + tbSortingID + "] CA WHERE A.SortingID = CA.SortingID)");
            sb.AppendLine("   AND ISNULL(B.AllowMinusStock,0) = 0");
            DataTable dtWare;
            // The query is bound to the connection but not to any transaction, and ExecuteDataSet
            // is called without one.
            using (DbCommand cmdWare = db.GetSqlStringCommand(sb.ToString()))
            {
                cmdWare.Connection = conn;
                dtWare = db.ExecuteDataSet(cmdWare).Tables[0];
            }
            // When no warehouse needs checking, an empty table with the full column set is
            // returned.
            if (dtWare.Rows.Count == 0)
                return dt;

            //根据参数影响仓库的整体设置
            dtWare.Columns.Add("StockControlMode", typeof(int));
            DataRow drWare;
            string ware_no;
            int iStockControlMode;
            // The loop runs backwards because rows are removed inside it. Going forwards would
            // skip the row that follows each removed one.
            for (int i = dtWare.Rows.Count - 1; i >= 0; i--)
            {
                drWare = dtWare.Rows[i];
                ware_no = ConvertService.ConvertToString(drWare["Warehouse_No"]).TrimEnd();
                if (string.IsNullOrEmpty(ware_no))
                {
                    dtWare.Rows.Remove(drWare);
                    continue;
                }

                // When the option is missing or not a number, TryParse sets the mode to 0. Because
                // the out value is assigned on every pass, no earlier warehouse's mode carries
                // over.
                int.TryParse(Torvoza.Fgs.DAL.ChannelOptionsSet.GetWarehouseOptionData(ware_no, "Ware_StockControlMode"), out iStockControlMode);

                drWare["StockControlMode"] = iStockControlMode;
            }
            // All warehouse numbers were blank, so nothing is left to check.
            if (dtWare.Rows.Count == 0)
                return dt;

            string ware;
            int isCheckSoldOut;
            foreach (DataRow dr in dtWare.Rows)
            {
                ware = ConvertService.ConvertToString(dr["Warehouse_No"]).TrimEnd();
                // Only a stock control mode of 1 turns on the sold-out check. Any other value,
                // including 0 from a failed parse, passes 0.
                isCheckSoldOut = ConvertService.ConvertToString(dr["StockControlMode"]) == "1"
                                    ? 1 : 0;
                DataTable dtForCheck = GetNegativeStockGoods(db, conn, ref sb, tbSortingID, ware, isCheckSoldOut);
                foreach (DataRow drCheck in dtForCheck.Rows)
                {
                    DataRow drTemp = dt.NewRow();
                    // Only the named columns are copied. The warehouse column is set from the
                    // loop's warehouse, and DifferentQty is computed by the table.
                    Row.CopyTo(drCheck, drTemp
                        , new string[] { "Goods_No", "Goods_Name", "ColorID", "Color", "Long", "Size", "ImportQty", "CurrentQty" });
                    drTemp["仓库编号"] = ware;
                    dt.Rows.Add(drTemp);
                }
            }
            return dt;
        }

        /// <summary>
        /// 检查零售店铺库存
        /// </summary>
        private DataTable CheckCustomerStock(Database db, DbConnection conn, ref StringBuilder sb, string tbRetailOrder)
        {
            // The shop form of CheckStock: the same result columns, keyed by the shop's
            // Customer_ID, with no per-shop stock control mode.
            DataTable dt = new DataTable();
            dt.Columns.Add("店铺编号", typeof(string));
            dt.Columns.Add("Goods_No", typeof(string));
            dt.Columns.Add("Goods_Name", typeof(string));
            dt.Columns.Add("ColorID", typeof(string));
            dt.Columns.Add("Color", typeof(string));
            dt.Columns.Add("Long", typeof(string));
            dt.Columns.Add("Size", typeof(string));
            dt.Columns.Add("ImportQty", typeof(int));
            dt.Columns.Add("CurrentQty", typeof(int));
            dt.Columns.Add("DifferentQty", typeof(int), "ISNULL(ImportQty,0) - ISNULL(CurrentQty,0)");

            sb.Length = 0;
            sb.AppendLine("SELECT DISTINCT A.Customer_ID");
            sb.AppendLine("  FROM KS2_RetailOrder A WITH(NOLOCK)");
            sb.AppendLine(" INNER JOIN Customer B ON A.Customer_ID = B.Customer_ID");
            // Shops come from the retail orders listed in tbRetailOrder whose customer does not
            // allow negative stock. NOLOCK applies to KS2_RetailOrder.
            sb.AppendLine(" WHERE EXISTS(SELECT 1 FROM [" + tbRetailOrder + "] CA WHERE A.RetailOrderID = CA.RetailOrderID)");
            sb.AppendLine("   AND ISNULL(B.AllowMinusStock,0) = 0");
            DataTable dtCustomer;
            using (DbCommand cmdCustomer = db.GetSqlStringCommand(sb.ToString()))
            {
                cmdCustomer.Connection = conn;
                dtCustomer = db.ExecuteDataSet(cmdCustomer).Tables[0];
            }
            // When no shop needs checking, an empty table with the full column set is returned.
            if (dtCustomer.Rows.Count == 0)
                return dt;
            string customerId;
            foreach (DataRow dr in dtCustomer.Rows)
            {
                // Trailing padding is cut so the ID written to 店铺编号 and passed to the stock query
                // has no padding.
                customerId = ConvertService.ConvertToString(dr["Customer_ID"]).TrimEnd();
                // The same builder is passed by ref again, so each shop's query overwrites the
                // previous one in sb.
                DataTable dtForCheck = GetNegativeCustomerStockGoods(db, conn, ref sb, tbRetailOrder, customerId);
                foreach (DataRow drCheck in dtForCheck.Rows)
                {
                    DataRow drTemp = dt.NewRow();
                    Row.CopyTo(drCheck, drTemp
                        , new string[] { "Goods_No", "Goods_Name", "ColorID", "Color", "Long", "Size", "ImportQty", "CurrentQty" });
                    drTemp["店铺编号"] = customerId;
                    dt.Rows.Add(drTemp);
                }
            }
            return dt;
        }
    }
}
