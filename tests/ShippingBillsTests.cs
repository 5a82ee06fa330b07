/*
 * Checks the bills KS2_RetailOrderDelivery.AddDelivery books once picking lists are shipped: shop
 * receipts and checks, accounting rows, VIP points and sharing charges. Each test first adds its
 * case to the seed with TestDatabase.Sql. It then ships through Ship, which builds the same
 * DataSet the delivery screen passes in. The bills are read back through Rows, which turns every
 * row into one '|'-joined string. AsCaller covers the public steps that other callers run on their
 * own: it gives each one its own connection, transaction and temp table, so a step can be retried
 * after an option changes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Torvoza.Kingshop.Dal.Interface;
using Torvoza.Kingshop.NewDal;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The bills AddDelivery books for each new delivery: shop receipt and check, accounting,
    /// points, sharing charges. Every test starts from the seed and adds its case.
    /// </summary>
    public abstract class ShippingBills : IClassFixture<TestDatabase>
    {
        /// <summary>R0003 of KS02 (franchise shop C02) picked on P700000003: 3 × G002/01/S at 200, order line 600.</summary>
        protected const string R0003Picked = @"update ks2_retailorder set operatorstatusid = 3 where retailorderid = 'R0003';
            insert into sorting values ('P700000003', 'R0003', 'C02', 'W01', 'R0003', '买断', false, false, '');
            insert into sortinggoods values ('P70000000300001', 'P700000003', 'G002', 200, 3, 1);
            insert into sortingdetail (sortinggoodsid, colorid, long, s1) values ('P70000000300001', '01', '', 3);
            insert into ks2_sortingtemp values ('R0003', 'A4', 'P700000003');
            insert into retailpayment values ('XJ', true);";

        /// <summary>R0003 sold in the shop beforehand (pre-sale): its CheckL of C03 holds the goods, with 30 points.</summary>
        protected const string R0003PreSold = @"update ks2_retailorder set saletypeid = 1 where retailorderid = 'R0003';
            insert into customer values ('C03', '代理', 0.8, false, 'C00');
            insert into checkl (checkid, customer_id, manual_id, retailorderid) values ('L700000009', 'C03', 'R0003', 'R0003');
            insert into checklgoods (checkgoodsid, checkid, goods_no, quantity, discountprice) values ('L70000000900001', 'L700000009', 'G002', 3, 200);
            insert into checkretailorderintegral values ('L700000009', 'L70000000900001', 'R0003', 'G002', 30, 3);";

        /// <summary>
        /// The one delivery object that Ship and the AsCaller lambdas call. xUnit builds a new
        /// test-class instance for every test, so each test gets its own.
        /// </summary>
        protected readonly KS2_RetailOrderDelivery delivery = new KS2_RetailOrderDelivery();

        /// <summary>
        /// Runs before every test. The TestDatabase it constructs is never kept, so only the work
        /// done by its constructor matters here.
        /// </summary>
        protected ShippingBills()
        {
            new TestDatabase();
        }

        /// <summary>Ships the picking lists of the orders as the delivery screen does.</summary>
        protected string Ship(params string[] orders)
        {
            // AddDelivery reads its picking lists from the first table of this DataSet.
            var ds = new DataSet();
            // Gives the four columns the delivery step reads. The quoted aliases keep their mixed
            // case and the weight is fixed at 1.0. The order ids go into an IN list, so
            // Ship("R0001", "R0002") yields in ('R0001','R0002'). order by 1 ships the lists in
            // SortingID order, which is the order the tests expect for D700000001, D700000002 and
            // so on.
            ds.Tables.Add(TestDatabase.Rows(@"select s.sortingid as ""SortingID"", s.retailorderid as ""RetailOrderID"", o.kscustomer_id as ""KSCustomer_ID"",
                1.0 as ""GoodsWeight"" from sorting s join ks2_retailorder o on o.retailorderid = s.retailorderid
                where s.retailorderid in ('" + string.Join("','", orders) + "') order by 1"));
            // Tests expect the string "OK" back. "admin" is the operator that shows up in the
            // operator and userno columns of the bills.
            return delivery.AddDelivery(ds, "admin");
        }

        /// <summary>The rows of a query, each as its values joined by '|'.</summary>
        protected static string[] Rows(string sql)
        {
            // InvariantCulture makes decimals print as "200.00" on any machine. A DBNull converts
            // to an empty string, which is why expected rows such as "...|3|" end in an empty
            // field.
            return TestDatabase.Rows(sql).Rows.Cast<DataRow>()
                .Select(r => string.Join("|", r.ItemArray.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)))).ToArray();
        }

        /// <summary>Runs the work as a caller does, in a transaction on its own connection, with a temp table of the values.</summary>
        protected static void AsCaller(string column, string[] values, Action<Database, DbConnection, DbTransaction, string> work)
        {
            // Opens a separate database and connection, as an outside caller would, rather than
            // reusing one from TestDatabase.
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                var dt = new DataTable();
                // column is a comma list of names. With "SortingID,KSCustomer_ID", the value
                // "P700000001,KS01" becomes one row of two cells.
                foreach (string name in column.Split(','))
                {
                    dt.Columns.Add(name);
                }
                foreach (string value in values)
                {
                    dt.Rows.Add(value.Split(','));
                }
                // The temp table is built on this connection before the transaction begins, and
                // work receives its name so it can join against it.
                string table = DatabaseService.DataTableToSqlTmpTable(db, conn, dt);
                DbTransaction tr = conn.BeginTransaction();
                // If work throws, Commit is skipped and the exception reaches the test.
                work(db, conn, tr, table);
                tr.Commit();
            }
        }
    }

    /// <summary>
    /// Receipt (shoptin) and check bills, which are built only when the shipping shop's
    /// KS2_DeliveryBuildShop* options ask for them.
    /// </summary>
    public class ShopReceiptAndCheckTests : ShippingBills
    {
        /// <summary>
        /// The check total of 640 comes from 3 × 180 plus the gift's 1 × 100. The gift's balance
        /// price is 100 × 0.6 = 60. The label LB1 moves to C02 with status 4.
        /// </summary>
        [Fact]
        public void FranchiseShopsDeliveryGetsItsReceiptAndCheckLBill()
        {
            // sold at 180 with a promotion; a gift line G001 not on the order is settled at C02's MarketPlaceDiscount 0.6
            TestDatabase.Sql(R0003Picked + @"update ks2_retailordergoods set discountprice = 180, totalfee = 540 where autoid = 'A4';
                insert into sortinggoods values ('P70000000300002', 'P700000003', 'G001', 100, 1, 1);
                insert into sortingdetail (sortinggoodsid, colorid, long, s2) values ('P70000000300002', '01', '', 1);
                insert into ks2_retailorderpromotion values ('R0003', '满减', 10, '袜子');
                insert into ks2_options values ('KS02', 'KS2_DeliveryBuildShopCheck', '1');
                insert into goodslabel values ('LB1', 2, 'C00', 'W01', 0);
                insert into goodslabelbill values ('LB1', '渠道确认', 'D700000001', 'M1', null, null);");

            Assert.Equal("OK", Ship("R0003"));

            // A franchise shop gets a receipt of type 1 for the delivery, carrying the order
            // number as manual_id.
            Assert.Equal(new[] { "I700000001|D700000001|C02|W01|1|admin|R0003" }, Rows("select shoptinid, deliveryid, tinshop, fmwarehouse_no, type, operator, manual_id from shoptin"));
            // The receipt keeps the picking price, 200, and not the order's 180. The gift's
            // quantity sits in s2, so s1 reads empty.
            Assert.Equal(new[] { "I70000000100001|G002|200.00|3|3", "I70000000100002|G001|100.00|1|" },
                Rows("select g.shoptingoodsid, goods_no, unitprice, quantity, s1 from shoptingoods g join shoptindetail d using (shoptingoodsid) order by 1"));
            // The remark is built from the order's promotion row: kind, amount with two decimals,
            // then goods text.
            Assert.Equal(new[] { "L700000001|C02|R0003|R0003|,满减10.00袜子|admin" }, Rows("select checkid, customer_id, manual_id, retailorderid, remark, operator from checkl"));
            Assert.Equal(new[] { "L70000000100001|G002|3|180.00|180.00|180.00|3|", "L70000000100002|G001|1|100.00|100.00|60.00||1" },
                Rows("select g.checkgoodsid, goods_no, quantity, unitprice, discountprice, balanceprice, s1, s2 from checklgoods g join checkldetail d using (checkgoodsid) order by 1"));
            // The whole 640 is booked against XJ, the payment row the case inserts.
            Assert.Equal(new[] { "L700000001|XJ|640.00|0.00" }, Rows("select * from checkpay"));
            // The own-shop "check" table stays empty because C02 gets a CheckL instead.
            Assert.Empty(Rows("select * from \"check\""));
            Assert.Equal(new[] { "LB1|4|C02||1" }, Rows("select * from goodslabel"));
            // Only the label bills stamped by this delivery have updatetime set: one for the
            // receipt and one for the CheckL.
            Assert.Equal(new[] { "渠道收货|I700000001", "核销单|L700000001" }, Rows("select accbilltype, accbillno from goodslabelbill where updatetime is not null order by 2"));
        }

        /// <summary>
        /// With KS_AutoRandomCheckID on, ids become a prefix plus 9 hex digits, and the tests match
        /// them by pattern.
        /// </summary>
        [Fact]
        public void OwnShopsDeliveryGetsItsCheckWithRandomNumbers()
        {
            // Here the option is 'TRUE', while the first test uses '1'; AddDelivery honours both.
            TestDatabase.Sql(@"update options set data = '1' where name = 'KS_AutoRandomCheckID';
                insert into ks2_options values ('KS01', 'KS2_DeliveryBuildShopCheck', 'TRUE'); insert into retailpayment values ('XJ', true);");

            Assert.Equal("OK", Ship("R0001", "R0002"));

            string[] receipts = Rows("select shoptinid, deliveryid, tinshop from shoptin order by deliveryid");
            Assert.Matches("^I[0-9A-F]{9}\\|D700000001\\|C01$", receipts[0]);
            Assert.Matches("^I[0-9A-F]{9}\\|D700000002\\|C01$", receipts[1]);
            // Each of the two deliveries gets its own receipt id, and the 3 goods lines below get
            // ids that are all different too.
            Assert.Equal(2, Rows("select distinct shoptinid from shoptin").Length);
            Assert.Equal(3, Rows("select distinct shoptingoodsid from shoptingoods").Length);
            string checkId = Rows("select checkid from \"check\" where customer_id = 'C01' and manual_id = 'R0001'").Single();
            Assert.Matches("^K[0-9A-F]{9}$", checkId);
            // Goods line ids are the check id followed by a 5-digit sequence. The check total is 2
            // × 100 + 1 × 200 = 400.
            Assert.Equal(new[] { checkId + "00001|G001|2|100.00|2", checkId + "00002|G002|1|200.00|" },
                Rows("select g.checkgoodsid, goods_no, quantity, balanceprice, s1 from checkgoods g join checkdetail d using (checkgoodsid) where checkid = '" + checkId + "' order by 1"));
            Assert.Equal(new[] { checkId + "|XJ|400.00" }, Rows("select checkid, paymentid, paymoney from checkpay where checkid = '" + checkId + "'"));
            // An own shop gets no CheckL.
            Assert.Empty(Rows("select * from checkl"));
        }

        [Fact]
        public void TheShopsOptionsDecideOnReceiptAndCheckAndACallerCanBuildThemLater()
        {
            // No KS2_DeliveryBuildShopTin or KS2_DeliveryBuildShopCheck option exists for KS01, so
            // shipping books neither bill.
            Assert.Equal("OK", Ship("R0001"));
            Assert.Empty(Rows("select shoptinid from shoptin union all select checkid from \"check\""));

            // receipt only: no check
            TestDatabase.Sql("insert into ks2_options values ('KS01', 'KS2_DeliveryBuildShopTin', 'TRUE')");
            // The temp table carries SortingID and KSCustomer_ID, the columns
            // AddShopLoadInAndCheck is fed here. "u1" becomes the receipt's operator.
            AsCaller("SortingID,KSCustomer_ID", new[] { "P700000001,KS01" },
                (db, conn, tr, table) => delivery.AddShopLoadInAndCheck("u1", null, db, conn, tr, table, "700", ""));
            Assert.Equal(new[] { "I700000001|D700000001|C01|u1" }, Rows("select shoptinid, deliveryid, tinshop, operator from shoptin"));
            Assert.Empty(Rows("select * from \"check\""));

            // a delivery that has its receipt gets no second one, and so no check either
            TestDatabase.Sql("insert into ks2_options values ('KS01', 'KS2_DeliveryBuildShopCheck', 'TRUE')");
            // The second call repeats the same picking list after the check option is turned on.
            AsCaller("SortingID,KSCustomer_ID", new[] { "P700000001,KS01" },
                (db, conn, tr, table) => delivery.AddShopLoadInAndCheck("u1", null, db, conn, tr, table, "700", ""));
            Assert.Single(Rows("select * from shoptin"));
            Assert.Empty(Rows("select * from \"check\""));
        }
    }

    /// <summary>
    /// Accounting rows AddDelivery posts along the customer chain, and the commission of a channel
    /// with a commission policy.
    /// </summary>
    public class DeliveryAccountingTests : ShippingBills
    {
        /// <summary>
        /// C03's rows use 150, the first price of its customerprice row, for all 4 units: 4 × 150 =
        /// 600. Commission is 10 % of C02's 600 + 180 = 780, which is 78.
        /// </summary>
        [Fact]
        public void DeliveryPostsTheChannelChainAndItsCommission()
        {
            // C02 → C03 → C00 (owns W01): C02 owes each line its delivery price (G002 at 200 and at 180), C03 gets its 补货 price; C03 takes 10 % commission
            TestDatabase.Sql(R0003Picked + @"update sorting set type = '补货' where sortingid = 'P700000003';
                insert into customer values ('C03', '代理', 0.8, false, 'C00'); update customer set parentcustomer_id = 'C03' where customer_id = 'C02';
                insert into customerprice values ('C03', 'G002', 150, 160, 170, 180);
                insert into channelcommissionpolicy (customer_id, commissionrate) values ('C03', 0.1);
                insert into sortinggoods values ('P70000000300002', 'P700000003', 'G002', 180, 1, 1);
                insert into sortingdetail (sortinggoodsid, colorid, long, s2) values ('P70000000300002', '01', '', 1);");

            Assert.Equal("OK", Ship("R0003"));

            // Sorted by module and then accounting type, so the commission row comes first and
            // C02's two lines follow in price order.
            Assert.Equal(new[] { "ChannelCommission|D700000001|2|C03|补货||0.00|0|78.00", "Delivery|D700000001|1|C02|补货|G002|180.00|1|180.00",
                "Delivery|D700000001|1|C02|补货|G002|200.00|3|600.00", "Delivery|D700000001|2|C03|补货|G002|150.00|4|600.00" },
                Rows(@"select a.moduleid, a.billid, a.accountingtype, a.registrationid, a.pricetype, goods_no, price, quantity, amount
                    from accounting a join accountinglist l on l.accountingid = a.accountingid order by 1, 3"));
        }

        /// <summary>
        /// R0003 was pre-sold, so the pre-sale check's customer C03 is the one charged. Commission
        /// is 10 % of 600 = 60.
        /// </summary>
        [Fact]
        public void Version30PostsFlatRowsForThePreSalesShopAndSharesNothing()
        {
            TestDatabase.Sql(R0003Picked + R0003PreSold + @"update options set data = '3.0' where name = 'KS_Version';
                insert into channelcommissionpolicy (customer_id, commissionrate) values ('C03', 0.1);
                insert into customersharpolicy (platformid, shipperrate, vipattributorrate) values (1, 0.05, 0.02);");

            Assert.Equal("OK", Ship("R0003"));

            // Under KS_Version 3.0 no accounting head rows are written. The list rows carry an
            // empty accountingid, which is the leading empty field below.
            Assert.Empty(Rows("select * from accounting"));
            Assert.Equal(new[] { "|ChannelCommission|D700000001|2|C03|买断||0.00|0|60.00", "|Delivery|D700000001|1|C03|买断|G002|200.00|3|600.00" },
                Rows("select * from accountinglist order by 2"));
            // Though a sharing policy exists, this version books no charges; only the delivery's
            // central task is added.
            Assert.Empty(Rows("select * from charges"));
            Assert.Equal(new[] { "regent_KS_Delivery|D700000001" }, Rows("select taskkind, billid from centraltask"));
        }
    }

    /// <summary>
    /// VIP points and grade changes booked when an order with a VIP is shipped.
    /// </summary>
    public class DeliveryPointsTests : ShippingBills
    {
        /// <summary>
        /// The policy gives 25 points per 100, so 600 earns 600 × 25 / 100 = 150. Both the 150
        /// points and the 600 paid clear 金卡's 100.
        /// </summary>
        [Fact]
        public void VipsOrderEarnsThePolicysPointsAndMovesUpAGrade()
        {
            TestDatabase.Sql(R0003Picked + @"update ks2_retailorder set vip = 'V01' where retailorderid = 'R0003';
                insert into customervip (vip, vipgrade, customer_id) values ('V01', '普通', 'C02');
                insert into vipgrade values ('普通', 1, 0, 0), ('金卡', 2, 100, 0);
                insert into vipintegralpolicy (amount, integral) values (100, 25);");

            Assert.Equal("OK", Ship("R0003"));

            // One points row per order line. The barcode is goods, colour, long and size run
            // together, which gives G00201S.
            Assert.Equal(new[] { "R0003|V01|WareOut|D700000001|G00201S|G002|01||S|3|150.00|admin" },
                Rows("select retailorderid, vip, moduleid, billid, barcode, goods_no, colorid, long, size, quantity, integral, operator from ks2_retailorderintegral"));
            Assert.Equal(new[] { "V01|金卡|C02|150.00|600.00" }, Rows("select * from customervip"));
            Assert.Equal(new[] { "V01|普通|金卡||自动，零售订单：R0003" }, Rows("select vip, oldvipgrade, newvipgrade, checkid, remark from vipgradechangelist"));
            // The grade change is also written to syslog, with the shop in clienthost and the
            // order in f2.
            Assert.Equal(new[] { "C02|admin|销售|VIP升级|V01|Delivery|R0003" }, Rows("select clienthost, userno, modulename, action, remark, f1, f2 from syslog"));
        }

        /// <summary>
        /// Two lines of 200 at 7 per 30 earn 46.67 each, which sums to 93.34. The order's total,
        /// 400 × 7 / 30 = 93.33, is floored to 93, so one line drops to 46.33.
        /// </summary>
        [Fact]
        public void SummedPointsLoseTheirFractionOnceIndependentPointsOnEveryLine()
        {
            // 7 points per 30: each line of 200 earns 46.67
            TestDatabase.Sql(@"update ks2_retailorder set vip = 'V02' where retailorderid = 'R0001';
                insert into customervip (vip, vipgrade, customer_id) values ('V02', '普通', 'C01');
                insert into vipintegralpolicy (amount, integral) values (30, 7);");

            Assert.Equal("OK", Ship("R0001"));
            // the lines keep 2 decimals and one of them gives up the total's .34; the VIP gets the floored lines
            Assert.Equal(new[] { "46.33", "46.67" }, Rows("select integral from ks2_retailorderintegral order by 1"));
            // The VIP's balance adds each line floored, 46 + 46 = 92, together with the 400 paid.
            Assert.Equal(new[] { "92.00|400.00" }, Rows("select integral, amount from customervip"));

            // Independent points floor every line on its own. The earlier rows are deleted so
            // UpdateIntegral books R0001 again.
            TestDatabase.Sql("update options set data = '1' where name = 'KS_DeliverSingleIndependentIntegral'; delete from ks2_retailorderintegral");
            // UpdateIntegral takes the orders from a temp table of RetailOrderID, and "u1" becomes
            // the operator of the new rows.
            AsCaller("RetailOrderID", new[] { "R0001" }, (db, conn, tr, table) => delivery.UpdateIntegral(db, conn, tr, table, "u1"));
            Assert.Equal(new[] { "46.00|u1", "46.00|u1" }, Rows("select integral, operator from ks2_retailorderintegral"));
            // The second booking adds to the first: 92 + 92 = 184 points and 400 + 400 = 800 paid.
            Assert.Equal(new[] { "184.00|800.00" }, Rows("select integral, amount from customervip"));
        }

        /// <summary>
        /// The pre-sold order takes its points from checkretailorderintegral (30 for 3 units)
        /// instead of the 25-per-100 policy.
        /// </summary>
        [Fact]
        public void PreSoldOrderEarnsItsChecksPointsAndTheAmountCanBeLeftOutOfTheGrade()
        {
            TestDatabase.Sql(R0003Picked + R0003PreSold + @"update ks2_retailorder set vip = 'V01' where retailorderid = 'R0003';
                update options set data = '1' where name = 'VipUpCalcAmountType';
                insert into customervip (vip, vipgrade, customer_id) values ('V01', '普通', 'C02');
                insert into vipgrade values ('普通', 1, 0, 0), ('金卡', 2, 0, 500);
                insert into vipintegralpolicy (amount, integral) values (100, 25);");

            Assert.Equal("OK", Ship("R0003"));

            // 10 points a unit from the check, not the policy; the 600 paid does not count towards 金卡
            Assert.Equal(new[] { "R0003|V01|D700000001|3|30.00" }, Rows("select retailorderid, vip, billid, quantity, integral from ks2_retailorderintegral"));
            // With VipUpCalcAmountType 1 the amount stays 0.00, so 金卡's 500 in the last column is
            // not reached and the grade stays 普通.
            Assert.Equal(new[] { "V01|普通|C02|30.00|0.00" }, Rows("select * from customervip"));
            Assert.Empty(Rows("select * from vipgradechangelist"));
        }
    }

    /// <summary>
    /// Sharing charges for a shipped order whose VIP belongs to another shop. The shares are booked
    /// negative: 5 % × 600 = 30 for the shipper C02 and 2 % × 600 = 12 for C01.
    /// </summary>
    public class DeliverySharingTests : ShippingBills
    {
        /// <summary>R0003 shipped by C02 for VIP V01 of shop C01: 5 % of 600 to the shipper, 2 % to the VIP's shop.</summary>
        private const string R0003Shared = R0003Picked + @"update ks2_retailorder set vip = 'V01' where retailorderid = 'R0003';
            insert into customervip (vip, vipgrade, customer_id) values ('V01', '普通', 'C01');
            insert into vipintegralpolicy (amount, integral) values (100, 5);
            insert into customersharpolicy (platformid, shipperrate, vipattributorrate) values (1, 0.05, 0.02);";

        /// <summary>The sharing step a plugin in bin\Enhancement puts in place of the built-in one.</summary>
        public class SharingPlugin : IKS2_RetailOrderDelivery_CalcAndSaveSharing
        {
            /// <summary>
            /// Stands in for the built-in sharing step. It books no charge and only adds one
            /// central task for the delivery.
            /// </summary>
            public void CalcAndSaveSharing(string Operator, Database db, DbConnection conn, DbTransaction trans, List<int> SuccTaskID, string TbDeliveryTable)
            {
                // The table name comes from the caller's temp table and is bracketed as one
                // identifier.
                DbCommand cmd = db.GetSqlStringCommand("SELECT DeliveryID FROM [" + TbDeliveryTable + "]");
                cmd.Connection = conn;
                // Reads the first row only, so an empty delivery table makes Rows[0] throw.
                string deliveryId = Convert.ToString(db.ExecuteDataSet(cmd, trans).Tables[0].Rows[0][0]);
                // The task id goes into SuccTaskID, the same list the built-in step fills. The
                // operator is written into the task kind, which the last test reads back.
                SuccTaskID.Add(Torvoza.Central.Task.AddTask(db, conn, trans, "plugin sharing by " + Operator, deliveryId, Torvoza.Central.Task.TaskType.Normal));
            }
        }

        /// <summary>
        /// The freight charge has no order or bill id. The sharing charges that follow carry R0003
        /// and D700000001.
        /// </summary>
        [Fact]
        public void SharedRevenueOrderGetsItsTwoSharingChargesAndTasks()
        {
            // the freight charge takes F700000001 in the transaction, before the sharing charges are numbered
            TestDatabase.Sql(R0003Shared + @"insert into ks2_options values ('KS02', 'KS2_DeliveryFactPostFee', 'TRUE');
                update ks2_retailorder set factpostfee = 12 where retailorderid = 'R0003';");

            Assert.Equal("OK", Ship("R0003"));

            // The numbering shows that freight is booked first: F700000001 for 12, then the shares
            // at -30 and -12.
            Assert.Equal(new[] { "F700000001|C02|电商运费|12.00||", "F700000002|C02|代发分成|-30.00|R0003|D700000001", "F700000003|C01|代发分成|-12.00|R0003|D700000001" },
                Rows("select charge_no, customer_id, item, amount, retailorderid, billid from charges order by 1"));
            Assert.Equal("电商发货自动产生。零售订单号：R0003；线上订单号：T1003；仓库发货单号：D700000001", Rows("select remarks from charges where charge_no = 'F700000002'").Single());
            // Each sharing charge repeats the order's line, 3 units at 200, and carries its share
            // as the amount.
            Assert.Equal(new[] { "F700000002|G002|01||S|3|200.00|200.00|-30.00", "F700000003|G002|01||S|3|200.00|200.00|-12.00" },
                Rows("select charge_no, goods_no, colorid, long, size, quantity, unitprice, discountprice, amount from chargesgoodslist order by 1"));
            // Each sharing charge gets a task of kind "charge", added before the delivery's own
            // task.
            Assert.Equal(new[] { "charge|F700000002", "charge|F700000003", "regent_KS_Delivery|D700000001" }, Rows("select taskkind, billid from centraltask order by taskid"));
        }

        [Fact]
        public void ShopsOptionsOffLeaveNoPointsOrChargesUntilACallerSharesOnItsOwn()
        {
            // KS2_IsNoIntegral takes 'true' and KS2_IsNoCustomerSharPolicy takes '1'; both are
            // honoured as on.
            TestDatabase.Sql(R0003Shared + "insert into ks2_options values ('KS02', 'KS2_IsNoIntegral', 'true'), ('KS02', 'KS2_IsNoCustomerSharPolicy', '1');");

            Assert.Equal("OK", Ship("R0003"));
            Assert.Empty(Rows("select vip from ks2_retailorderintegral union all select charge_no from charges"));

            // With the sharing option back off, the direct call below books charges.
            TestDatabase.Sql("update ks2_options set data = 'FALSE' where key = 'KS2_IsNoCustomerSharPolicy'");
            var taskIds = new List<int>();
            // The temp table holds DeliveryID and RetailOrderID. There is no freight charge this
            // time, so numbering starts at F700000001.
            AsCaller("DeliveryID,RetailOrderID", new[] { "D700000001,R0003" },
                (db, conn, tr, table) => delivery.CalcAndSaveSharing("u1", db, conn, tr, taskIds, table));
            Assert.Equal(new[] { "F700000001|C02|-30.00|u1", "F700000002|C01|-12.00|u1" }, Rows("select charge_no, customer_id, amount, operator from charges order by 1"));
            // taskIds receives exactly the ids of the "charge" tasks, in the order they were
            // added.
            Assert.Equal(Rows("select taskid from centraltask where taskkind = 'charge' order by 1"), taskIds.Select(id => id.ToString()).ToArray());
        }

        /// <summary>
        /// The test assembly itself is copied in as the plugin, so AddDelivery finds SharingPlugin
        /// there.
        /// </summary>
        [Fact]
        public void APluginInEnhancementTakesOverTheSharing()
        {
            TestDatabase.Sql(R0003Shared);
            string folder = AppDomain.CurrentDomain.BaseDirectory + "bin/Enhancement";
            Directory.CreateDirectory(folder);
            try
            {
                // Copying with overwrite true lets a leftover Sharing.dll be replaced.
                File.Copy(typeof(SharingPlugin).Assembly.Location, Path.Combine(folder, "Sharing.dll"), true);
                Assert.Equal("OK", Ship("R0003"));
            }
            finally
            {
                // The folder is removed even if shipping fails, so other tests ship with the
                // built-in sharing step.
                Directory.Delete(folder, true);
            }

            // The plugin replaced the built-in step, so no charges are booked. Its task, with the
            // operator "admin" in the kind, comes before the delivery task.
            Assert.Empty(Rows("select * from charges"));
            Assert.Equal(new[] { "plugin sharing by admin|D700000001", "regent_KS_Delivery|D700000001" }, Rows("select taskkind, billid from centraltask order by taskid"));
        }
    }
}
