/*
 * Integration tests of the shipping call, each against a freshly seeded database, with the seeded
 * picking lists of orders R0001 and R0002 shipped in a single AddDelivery call. They check every
 * table the call writes: deliveries and their goods and size rows, stock out, order and picking
 * statuses, labels, remark log, SMS, freight charges, bundle balance bills, reservations and
 * central tasks. Options, freight rates, bundle groups, reservations or platform-17 packing are
 * seeded first to switch on each branch. A rolled-back batch must leave all of these tables empty.
 */
using System;
using System.Data;
using System.Linq;
using Torvoza.Central;
using Torvoza.Kingshop.NewDal;
using Torvoza.Sms;
using Xunit;

namespace Tests
{
    /// <summary>
    /// AddDelivery turns picking lists into deliveries, stock out, statuses,
    /// labels, log, SMS, freight charge, bundle balance, reservations and central tasks.
    /// </summary>
    public class DeliveryTests : IClassFixture<TestDatabase>
    {
        /// <summary>
        /// A single instance serves every test of the class; it keeps no state between tests that
        /// these tests rely on.
        /// </summary>
        private readonly KS2_RetailOrderDelivery delivery = new KS2_RetailOrderDelivery();

        /// <summary>Every test ships the seeded picking lists, so each starts from the seed.</summary>
        public DeliveryTests()
        {
            // Reseeds the database. Without it, deliveries from an earlier test would shift the
            // expected numbers and duplicate rows.
            new TestDatabase();
            // Cleared under a lock on the collection itself, so later assertions see only the
            // messages this test's shipment sent.
            lock (SmsUtils.Sent) SmsUtils.Sent.Clear();
        }

        /// <summary>Ships the picking lists of the orders in one call by the operator, as a caller does.</summary>
        private string Ship(string Operator, params string[] orders)
        {
            // Each order's picking rows are merged into the first order's table, so AddDelivery
            // gets the whole batch in one DataSet, as one call would.
            DataSet sortings = delivery.SelectSortingDataByID(orders[0]);
            foreach (string order in orders.Skip(1))
            {
                sortings.Tables[0].Merge(delivery.SelectSortingDataByID(order).Tables[0]);
            }
            string result = delivery.AddDelivery(sortings, Operator);
            if (result == "OK")
            {
                // A successful call must leave no error log rows, so an error swallowed inside the
                // batch still fails the test. Failing calls are not checked here, because their
                // error text is the result under test.
                Assert.Equal(0L, TestDatabase.Scalar("select count(*) from errorlog"));
            }
            return result;
        }

        /// <summary>
        /// Returns the first column of each row as a string; nulls come back as empty strings. The
        /// queries concatenate columns so that a whole row compares as one string.
        /// </summary>
        private static string[] Column(string sql) => TestDatabase.Rows(sql).Rows.Cast<DataRow>().Select(r => Convert.ToString(r[0])).ToArray();

        [Fact]
        public void TwoPickingListsAreShippedInOneCall()
        {
            // Turns on the actual freight fee for shop KS01 and seeds two freight rate rows, a
            // stage rate, two labels bound to the picking lists, and a picking batch PK1 holding
            // both lists as not yet delivered.
            TestDatabase.Sql(@"insert into ks2_options values ('KS01', 'KS2_DeliveryFactPostFee', 'TRUE');
                insert into ks2_logisticscost values ('L01', '上海', '', 1, 10, 0.5, 2), ('L01', '浙江', '杭州市', 1, 8, 1, 3);
                insert into ks2_logisticsstagecost values ('L01', '上海', '上海市', 1, 2, 15);
                insert into goodslabel values ('LB1', 1, 'C00', 'W01', null), ('LB2', 1, 'C00', 'W01', null);
                insert into goodslabelbill (labelno, accbilltype, accbillno, cartonmark) values ('LB1', '配货单', 'P700000001', 'M1'), ('LB2', '配货单', 'P700000002', 'M2');
                insert into ks2_picking values ('PK1', 1);
                insert into ks2_pickingsorting values ('PK1', 'P700000001', false), ('PK1', 'P700000002', false)");

            Assert.Equal("OK", Ship("admin", "R0001", "R0002"));

            // Delivery ids are D7 plus eight digits, numbered in order: 00000001 goes to R0001,
            // then R0002. Each keeps its order, picking list, customer C01 and warehouse W01.
            Assert.Equal(new[] { "D700000001 R0001 P700000001 C01 W01 2 t", "D700000002 R0002 P700000002 C01 W01 2 t" },
                Column("select concat_ws(' ', deliveryid, retailorderid, sortingid, customer_id, warehouse_no, type, flag) from delivery order by 1"));
            // A goods row id is the delivery id plus a five-digit sequence, so R0001's two goods
            // become 00001 and 00002 under D700000001.
            Assert.Equal(new[] { "D70000000100001 G001 2", "D70000000100002 G002 1", "D70000000200001 G001 1" },
                Column("select concat_ws(' ', deliverygoodsid, goods_no, quantity) from deliverygoods where deliveryid like 'D7%' order by 1"));
            Assert.Equal(new[] { "D70000000100001 2 _ _", "D70000000100002 _ 1 _", "D70000000200001 _ _ 1" },
                Column("select concat_ws(' ', deliverygoodsid, coalesce(s1::text, '_'), coalesce(s2::text, '_'), coalesce(s3::text, '_')) from deliverydetail order by 1"));
            // Stock-out rows carry a stock code starting with '#' and negative quantities. G001 is
            // -3: 2 from R0001 plus 1 from R0002, split over sizes as s1 -2 and s3 -1.
            Assert.Equal(new[] { "G001 -3 -2 _ -1", "G002 -1 _ -1 _" }, Column(@"select concat_ws(' ', s.goods_no, s.quantity, coalesce(d.s1::text, '_'), coalesce(d.s2::text, '_'),
                coalesce(d.s3::text, '_')) from stock s join stockdetail d on d.stockcode = s.stockcode where s.stockcode like '#%' order by 1"));
            // Both orders reach operator status 5. The freight fees 15.00 and 8.00 follow from the
            // seeded rates and the weights the picking lists carry (1.5 and 1). R0003 has no
            // picking list and is left out.
            Assert.Equal(new[] { "R0001 5 15.00", "R0002 5 8.00" }, Column("select concat_ws(' ', retailorderid, operatorstatusid, factpostfee) from ks2_retailorder where retailorderid <> 'R0003' order by 1"));
            Assert.Equal(new[] { "True", "True" }, Column("select flag from sorting order by 1"));
            // Each label gains a second bill row that points at the new delivery, keeps its carton
            // mark and is stamped with a scan time.
            Assert.Equal(new[] { "LB1 D700000001 M1 t", "LB2 D700000002 M2 t" },
                Column("select concat_ws(' ', labelno, accbillno, cartonmark, scantime is not null) from goodslabelbill where accbilltype = '出货单' order by 1"));
            // The labels themselves move from customer C00 to C01 and take status 2.
            Assert.Equal(new[] { "LB1 2 C01 W01", "LB2 2 C01 W01" }, Column("select concat_ws(' ', labelno, labelstatus, customer_id, warehouse_no) from goodslabel order by 1"));
            Assert.Equal(new[] { "R0001 发货 admin", "R0002 发货 admin" }, Column("select concat_ws(' ', retailorderid, remark, operator) from ks2_retailorderremarklog order by 1"));
            Assert.Equal(new[] { "王五您好，订单T1001已发货", "赵六您好，订单T1002已发货" }, Column("select msgtext from message order by 1"));
            // Each SMS goes to its order's receiver number with the same text that was stored in
            // the message table.
            Assert.Equal(new[] { "13800000001 王五您好，订单T1001已发货", "13800000002 赵六您好，订单T1002已发货" }, SmsUtils.Sent.Select(m => m.Key + " " + m.Value).OrderBy(m => m));
            // One freight charge per order, numbered F7 plus eight digits, with the order id as
            // manual id and the same amount as the order's fact post fee.
            Assert.Equal(new[] { "F700000001 C01 电商运费 15.00 R0001", "F700000002 C01 电商运费 8.00 R0002" },
                Column("select concat_ws(' ', charge_no, customer_id, item, amount, manual_id) from charges where item = '电商运费' order by 1"));
            DataTable tasks = TestDatabase.Rows("select taskid, billid from centraltask where taskkind = 'regent_KS_Delivery' order by billid");
            Assert.Equal(new[] { "D700000001", "D700000002" }, tasks.Rows.Cast<DataRow>().Select(r => (string)r["billid"]));
            // Every central task the call created must appear in CentralAPI.Executed, meaning it
            // was run as well as queued.
            Assert.All(tasks.Rows.Cast<DataRow>(), r => Assert.Contains((int)r["taskid"], CentralAPI.Executed));
            // The picking batch takes status 2 only once both of its lists are marked as
            // delivered.
            Assert.Equal("2 t t", TestDatabase.Scalar("select concat_ws(' ', p.pickingstatus, bool_and(s.isdelivery), count(*) = 2) from ks2_picking p join ks2_pickingsorting s using (pickingid) group by p.pickingstatus"));
        }

        /// <summary>Numbers continue after the existing ones, reserved by the procedure or, when it has no BillIDCount, from the largest.</summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AnOrderAlreadyShippedIsSkipped(bool reserveNumbers)
        {
            // R0002 is already shipped under D700000050, so the batch must skip it and number
            // R0001's delivery after that one.
            TestDatabase.Sql("insert into delivery (deliveryid, retailorderid, sortingid) values ('D700000050', 'R0002', 'P700000002')");
            if (!reserveNumbers)
            {
                // The replacement procedure always returns null, which makes the call take the
                // largest existing id instead. Either way the next number is 51.
                TestDatabase.Sql(@"drop procedure pn_getmaxbillidbycustomerid; create procedure pn_getmaxbillidbycustomerid(prefix varchar, tablename varchar,
                    fieldname varchar, customer_id varchar, inout maxbillid varchar) language plpgsql as $$ begin maxbillid := null; end $$");
            }

            Assert.Equal("OK", Ship("admin", "R0001", "R0002"));

            Assert.Equal(new[] { "D700000050 R0002", "D700000051 R0001" }, Column("select concat_ws(' ', deliveryid, retailorderid) from delivery order by 1"));
            Assert.Equal(new[] { "D70000005100001", "D70000005100002" }, Column("select deliverygoodsid from deliverygoods order by 1"));
            // Only R0001's goods leave stock: G001 -2 and G002 -1.
            Assert.Equal(new[] { "G001 -2", "G002 -1" }, Column("select concat_ws(' ', goods_no, quantity) from stock where stockcode like '#%' order by 1"));
            Assert.Equal(new[] { "R0001" }, Column("select retailorderid from ks2_retailorderremarklog"));
            Assert.Equal(new[] { "D700000051" }, Column("select billid from centraltask"));
            // R0002 still ends at status 5 even though no new delivery, log or task is written for
            // it.
            Assert.Equal(new[] { "5", "5" }, Column("select operatorstatusid from ks2_retailorder where retailorderid in ('R0001', 'R0002')"));
        }

        [Theory]
        [InlineData("operatorstatusid = 6", "订单操作状态校验 异常, 请重试 !")]
        [InlineData("islock = true", "订单锁定状态校验 异常, 请重试 !")]
        public void AnOrderThatMayNotShipRollsTheBatchBack(string state, string result)
        {
            // The state is spliced into the SQL as written. Either status 6 or a lock on R0002
            // must abort the whole batch with the matching message.
            TestDatabase.Sql("update ks2_retailorder set " + state + " where retailorderid = 'R0002'");

            Assert.Equal(result, Ship("admin", "R0001", "R0002"));

            // The sum across all written tables must be zero: nothing from R0001 survives the
            // rollback either.
            Assert.Equal(0L, TestDatabase.Scalar("select (select count(*) from delivery) + (select count(*) from deliverygoods) + (select count(*) from stock where stockcode like '#%')"
                + " + (select count(*) from ks2_retailorderremarklog) + (select count(*) from message) + (select count(*) from centraltask) + (select count(*) from accounting)"));
            // R0001 keeps its seeded status 3 and both picking lists stay unflagged.
            Assert.Equal(3, TestDatabase.Scalar("select operatorstatusid from ks2_retailorder where retailorderid = 'R0001'"));
            Assert.Equal(new[] { "False", "False" }, Column("select flag from sorting"));
            Assert.Empty(SmsUtils.Sent);
        }

        [Fact]
        public void RandomDeliveryIdsKeyEveryRow()
        {
            // Turns on random delivery ids and warehouse balance. It also sets long '0' on line A3
            // and seeds a bundle group from G001 to G002, which produces the balance bill checked
            // below. LB1 is bound to order R0002 itself rather than to its picking list.
            TestDatabase.Sql(@"update options set data = '1' where name in ('KS_AutoRandomDeliveryID', 'KS_ProcessWareBalance');
                insert into ks2_options values ('KS01', 'KS2_DeliveryFactPostFee', '1');
                update ks2_retailordergoods set long = '0' where autoid = 'A3';
                insert into ks2_goodsgroup values ('G001', '01', '0', 'L', 'G002', '01', '0', 'S', 1);
                insert into goodslabel values ('LB1', 1, 'C00', 'W01', null);
                insert into goodslabelbill (labelno, accbilltype, accbillno, cartonmark) values ('LB1', '零售订单', 'R0002', 'M1')");

            Assert.Equal("OK", Ship("admin", "R0001", "R0002"));

            DataTable deliveries = TestDatabase.Rows("select deliveryid, retailorderid from delivery order by retailorderid");
            string[] ids = deliveries.Rows.Cast<DataRow>().Select(r => (string)r["deliveryid"]).ToArray();
            Assert.Equal(2, ids.Length);
            // A random id is D followed by nine hex digits; its goods rows still append a
            // five-digit sequence to it.
            Assert.All(ids, id => Assert.Matches("^D[0-9A-F]{5}[0-9A-F]{4}$", id));
            Assert.NotEqual(ids[0], ids[1]);
            // Ordering by whether the id equals R0002's delivery puts R0001's rows first, matching
            // the order of ids.
            Assert.Equal(new[] { ids[0] + "00001 " + ids[0], ids[0] + "00002 " + ids[0], ids[1] + "00001 " + ids[1] },
                Column("select concat_ws(' ', deliverygoodsid, deliveryid) from deliverygoods order by deliveryid = '" + ids[1] + "', 1"));
            Assert.Equal(3L, TestDatabase.Scalar("select count(*) from deliverydetail d join deliverygoods g using (deliverygoodsid)"));
            // Charges keep sequential F7 numbers even when delivery ids are random.
            Assert.Equal(new[] { "F700000001", "F700000002" }, Column("select charge_no from charges where item = '电商运费' order by 1"));
            Assert.Equal(new[] { "R0001", "R0002" }, Column("select manual_id from charges where item = '电商运费' order by 1"));
            Assert.Equal(new[] { "LB1 " + ids[1] + " 2 C01" }, Column("select concat_ws(' ', b.labelno, b.accbillno, l.labelstatus, l.customer_id) from goodslabelbill b join goodslabel l using (labelno) where b.accbilltype = '出货单'"));
            Assert.Equal(ids, Column("select billid from centraltask where taskkind = 'regent_KS_Delivery' order by billid = '" + ids[1] + "'"));
            // The balance id is C7 plus eight digits. Either 1 or 2 is accepted because the
            // assertion does not fix which number it receives.
            Assert.Matches("^C70000000[12]$", (string)TestDatabase.Scalar("select balanceid from balance"));
            // R0002's bundle line yields -1 of G001 and +1 of G002, per the group's factor 1.
            Assert.Equal(new[] { "R0002 G001 -1", "R0002 G002 1" },
                Column("select concat_ws(' ', b.manual_id, g.goods_no, g.quantity) from balance b join balancegoods g using (balanceid) order by 1"));
        }

        [Fact]
        public void FreightChargeAndSmsOnlyForShopsWithTheOption()
        {
            // Moves R0002 to shop KS02, whose options turn off both the freight fee and the SMS.
            // Both orders get a fact post fee of 12.
            TestDatabase.Sql(@"update ks2_retailorder set kscustomer_id = 'KS02' where retailorderid = 'R0002';
                insert into ks2_options values ('KS01', 'KS2_DeliveryFactPostFee', 'TRUE'), ('KS02', 'KS2_DeliveryFactPostFee', 'FALSE'),
                  ('KS02', 'KS2_DeliverySendSms', '0'), ('KS02', 'KS2_DeliverySmsContent', '已发货');
                update ks2_retailorder set factpostfee = 12 where retailorderid in ('R0001', 'R0002')");

            // shipped by a caller that names no operator
            Assert.Equal("OK", Ship(null, "R0001", "R0002"));

            // Only KS01's order is charged, and the missing operator is stored as an empty string,
            // not null.
            Assert.Equal(new[] { "C01 12.00 R0001 ''" }, Column("select concat_ws(' ', customer_id, amount, manual_id, quote_literal(operator)) from charges where item = '电商运费'"));
            Assert.Equal(new[] { "王五您好，订单T1001已发货" }, Column("select msgtext from message"));
            Assert.Equal(new[] { "13800000001" }, SmsUtils.Sent.Select(m => m.Key));
        }

        [Fact]
        public void ABundleGetsAWarehouseBalanceBill()
        {
            // Marks line A2 with long '0' and groups G002 size M into two of G001 colour 02 size
            // S, so shipping it creates one balance bill.
            TestDatabase.Sql(@"update options set data = '1' where name = 'KS_ProcessWareBalance';
                update ks2_retailordergoods set long = '0' where autoid = 'A2';
                insert into ks2_goodsgroup values ('G002', '01', '0', 'M', 'G001', '02', '0', 'S', 2)");

            Assert.Equal("OK", Ship("admin", "R0001", "R0002"));

            // The bill takes the delivery's warehouse and customer, the order id as manual id, and
            // type 1.
            Assert.Equal(new[] { "C700000001 W01 C01 R0001 1" }, Column("select concat_ws(' ', balanceid, warehouse_no, customer_id, manual_id, type) from balance"));
            Assert.Equal(new[] { "C70000000100001 G001 2", "C70000000100002 G002 -1" }, Column("select concat_ws(' ', balancegoodsid, goods_no, quantity) from balancegoods order by 1"));
            // One G002 in size M (s2) comes off and 2 × 1 = 2 of G001 colour 02 in size S (s1) go
            // on.
            Assert.Equal(new[] { "C70000000100001 02 0 2 _", "C70000000100002 01 0 _ -1" },
                Column("select concat_ws(' ', balancegoodsid, colorid, long, coalesce(s1::text, '_'), coalesce(s2::text, '_')) from balancedetail order by 1"));
        }

        [Fact]
        public void ReservationsOfTheShopShrinkByWhatIsShipped()
        {
            // O1 reserves stock for customer C01 in warehouse W01, the shop the deliveries ship
            // from. O2 belongs to C02 and must stay untouched.
            TestDatabase.Sql(@"insert into occupy values ('O1', 'C01', 'W01'), ('O2', 'C02', 'W01');
                insert into occupygoods values ('O100001', 'O1', 'G001', 6), ('O200001', 'O2', 'G001', 6);
                insert into occupydetail (occupygoodsid, colorid, long, s1, s2, s3) values ('O100001', '01', '', 1, 3, 2), ('O200001', '01', '', 1, 3, 2)");

            Assert.Equal("OK", Ship("admin", "R0001", "R0002"));

            // Shipped G001 is s1 2 and s3 1. Each reserved size drops by the shipped amount but
            // not below zero: s1 1→0, s3 2→1, s2 unchanged. So the quantity goes from 6 to 4.
            Assert.Equal(new[] { "O100001 4 0 3 1", "O200001 6 1 3 2" }, Column(@"select concat_ws(' ', g.occupygoodsid, g.quantity, d.s1, d.s2, d.s3)
                from occupygoods g join occupydetail d using (occupygoodsid) order by 1"));
        }

        [Theory]
        [InlineData("", "G001 1 _ 1")]
        [InlineData("2", "G002 2 2 _")]
        public void APlatform17OrderShipsWhatIsPacked(string systemVersion, string packed)
        {
            // R0001 becomes a platform 17 order with two boxes and two cartons on its picking
            // list. The system version decides which of them define the shipped goods.
            TestDatabase.Sql(@"update options set data = '" + systemVersion + @"' where name = 'KS2_SystemVersion';
                update ks2_retailorder set platformid = 17 where retailorderid = 'R0001';
                insert into boxbill values ('B1', 'P700000001', 'WareSorting'), ('B2', 'P700000001', 'WareSorting');
                insert into boxes values ('B1', 3), ('B2', 1);
                insert into boxdetail (boxno, goods_no, colorid, long, s1, s3) values ('B1', 'G001', '01', '', null, 1), ('B2', 'G002', '01', '', 5, null);
                insert into carton values ('CT1', 'P700000001'), ('CT2', 'P700000001');
                insert into cartongoods values ('CTG1', 'CT1', 'G002');
                insert into cartondetail (cartongoodsid, colorid, long, s2) values ('CTG1', '01', '', 2)");

            Assert.Equal("OK", Ship("admin", "R0001", "R0002"));

            // R0001's delivery records carton CT1, the first carton; R0002 has none.
            Assert.Equal(new[] { "D700000001 CT1", "D700000002 " }, Column("select concat_ws(' ', deliveryid, coalesce(cartonid, '')) from delivery order by 1"));
            // With an empty system version, the boxed G001 (s3 1) ships; with version 2, the
            // cartoned G002 (s2 2) ships. The quantity in boxes is not used.
            Assert.Equal(new[] { packed }, Column(@"select concat_ws(' ', g.goods_no, g.quantity, coalesce(d.s2::text, '_'), coalesce(d.s3::text, '_'))
                from deliverygoods g join deliverydetail d using (deliverygoodsid) where g.deliveryid = 'D700000001'"));
            Assert.Equal(new[] { "G001 1" }, Column("select concat_ws(' ', g.goods_no, g.quantity) from deliverygoods g where g.deliveryid = 'D700000002'"));
        }
    }
}
