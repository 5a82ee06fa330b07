/*
 * Tests that the pre-shipping checks of KS2_RetailOrderDelivery refuse or pass orders according to
 * rows seeded into a test database. CheckSeed and each class's own seeding helpers write orders,
 * order lines, picking lists, boxes and option rows with raw SQL. The tests then call a check and
 * assert its code, message, result rows or boolean. The TestDatabase fixture is shared by every
 * test of a class, so each test uses its own order numbers (R101, R111, R201 …) to keep its rows
 * apart. R0001 to R0003 and the platform orders T1001 to T1003 are never seeded here, yet they are
 * used as ready-made orders.
 */
using System.Data;
using System.Linq;
using Torvoza.Kingshop.NewDal;
using Xunit;

namespace Tests
{
    /// <summary>Small helpers shared by the check tests.</summary>
    internal static class CheckSeed
    {
        /// <summary>An order of store KS02 in warehouse W01, order status 2, operator status 3, then the columns set given.</summary>
        public static void Order(string retailOrderId, string set = "")
        {
            // Always inserts the order as store KS02 in warehouse W01 with statuses 2 and 3. A
            // non-empty set is spliced into an UPDATE as a raw assignment list, such as
            // "platformid = 17, isjitx = false", so callers write SQL and not values. An empty set
            // sends only the insert.
            TestDatabase.Sql("insert into ks2_retailorder (retailorderid, kscustomer_id, warehouse_no, orderstatusid, operatorstatusid)"
                + $" values ('{retailOrderId}', 'KS02', 'W01', 2, 3)" + (set == "" ? "" : $"; update ks2_retailorder set {set} where retailorderid = '{retailOrderId}'"));
        }

        /// <summary>
        /// Deletes before inserting so that a second call for the same key replaces the value
        /// rather than adding a duplicate row.
        /// </summary>
        public static void Option(string key, string data) =>
            TestDatabase.Sql($"delete from options where name = '{key}'; insert into options values ('{key}', '{data}')");

        /// <summary>
        /// Works like Option but is scoped to store KS02, so the ks2_options values set here reach
        /// only orders that CheckSeed.Order created.
        /// </summary>
        public static void StoreOption(string key, string data) =>
            TestDatabase.Sql($"delete from ks2_options where kscustomer_id = 'KS02' and key = '{key}'; insert into ks2_options values ('KS02', '{key}', '{data}')");
    }

    /// <summary>
    /// JIT orders (platform 17, not JITX) must be boxed before they ship.
    /// </summary>
    public class JitBoxingCheckTests : IClassFixture<TestDatabase>
    {
        /// <summary>
        /// xUnit builds a new test-class instance for each test, so this instance is never shared
        /// between tests, while the database behind it is.
        /// </summary>
        private readonly KS2_RetailOrderDelivery delivery = new KS2_RetailOrderDelivery();

        /// <summary>R{n}1 JIT (IsJitx false), R{n}2 JIT (IsJitx null), R{n}3 JITX, each with one picking list P{n}1..P{n}3.</summary>
        private static DataSet SeedJitOrders(string n)
        {
            // isjitx false and isjitx null must both count as JIT: in the version-2 test R112
            // (null) is refused until it gets a carton, while R113 (JITX) is never refused.
            CheckSeed.Order($"R{n}1", "platformid = 17, isjitx = false");
            CheckSeed.Order($"R{n}2", "platformid = 17");
            CheckSeed.Order($"R{n}3", "platformid = 17, isjitx = true");
            // The DataSet carries the RetailOrderID and SortingID pairs that CheckBeforeDelivery
            // reads. Its picking list ids must equal the sorting rows inserted below, or the box
            // and carton links would not be found.
            var ds = new DataSet();
            DataTable table = ds.Tables.Add();
            table.Columns.Add("RetailOrderID");
            table.Columns.Add("SortingID");
            foreach (string i in new[] { "1", "2", "3" })
            {
                TestDatabase.Sql($"insert into sorting (sortingid, retailorderid, warehouse_no) values ('P{n}{i}', 'R{n}{i}', 'W01')");
                table.Rows.Add($"R{n}{i}", $"P{n}{i}");
            }
            // R0001 with a picking list that has no box or carton is added to every call, and the
            // assertions expect it never to be refused.
            table.Rows.Add("R0001", "P700000001");
            return ds;
        }

        [Fact]
        public void AJitOrderWithoutAClosedBoxIsRefused()
        {
            DataSet ds = SeedJitOrders("10");
            // An empty version value selects the box-status rule. Boxes B101 (status 2) and B102
            // (status 3) then show that only status 3 boxes the order: R102 passes and R101 is
            // refused.
            CheckSeed.Option("KS2_SystemVersion", "");
            TestDatabase.Sql("insert into boxes values ('B101', 2), ('B102', 3); insert into boxbill values ('B101', 'P101', 'WareSorting'), ('B102', 'P102', 'WareSorting')");

            var result = delivery.CheckBeforeDelivery(ds, "admin");

            Assert.Equal(101, result.Code);
            Assert.Equal("以下JIT订单未装箱，不允许发货：R101", result.Message);
            DataRow refused = Assert.Single(result.Result.Tables[0].Rows.Cast<DataRow>());
            // The refusal row holds the order id, the value -500 and the reason, in that order,
            // and holds nothing for R102, R103 or R0001.
            Assert.Equal(new object[] { "R101", -500, "JIT订单未装箱，不允许发货" }, refused.ItemArray);

            // Closing B101 in place leaves nothing to refuse, so code 0 comes with an empty
            // message and an empty table and not with a blank row.
            TestDatabase.Sql("update boxes set boxstatus = 3 where boxno = 'B101'");
            result = delivery.CheckBeforeDelivery(ds, "admin");
            Assert.Equal(0, result.Code);
            Assert.Equal("", result.Message);
            Assert.Empty(result.Result.Tables[0].Rows);
        }

        [Fact]
        public void WithSystemVersion2ACartonBoxesTheOrder()
        {
            DataSet ds = SeedJitOrders("11");
            // With version "2" both boxes are closed, yet a carton row linked to the picking list
            // is what clears an order: P111 has one and P112 does not.
            CheckSeed.Option("KS2_SystemVersion", "2");
            // closed boxes do not count in this version
            TestDatabase.Sql("insert into boxes values ('B111', 3), ('B112', 3); insert into boxbill values ('B111', 'P111', 'WareSorting'), ('B112', 'P112', 'WareSorting')");
            TestDatabase.Sql("insert into carton values ('C111', 'P111')");

            var result = delivery.CheckBeforeDelivery(ds, "admin");

            Assert.Equal(101, result.Code);
            Assert.Equal("以下JIT订单未装箱，不允许发货：R112", result.Message);

            TestDatabase.Sql("insert into carton values ('C112', 'P112')");
            Assert.Equal(0, delivery.CheckBeforeDelivery(ds, "admin").Code);
        }
    }

    /// <summary>
    /// Each order has a picking list whose quantities agree with the order's.
    /// </summary>
    public class SortingMatchCheckTests : IClassFixture<TestDatabase>
    {
        private readonly KS2_RetailOrderDelivery delivery = new KS2_RetailOrderDelivery();

        /// <summary>
        /// Strips carriage returns before splitting, so the assertions hold whether the message
        /// uses \r\n or \n.
        /// </summary>
        private static string[] Lines(string msg) => msg.Replace("\r", "").Split('\n');

        [Fact]
        public void PickedQuantitiesThatDifferAreNamed()
        {
            // ordered G001/01/M x2 and G002/01/S x1; picked G001/01/M x1 and G002/01/L x1
            CheckSeed.Order("R201");
            // The sortingdetail columns s1, s2 and s3 hold the picked quantity per size. Going by
            // the expected lines, s2 is size M and s3 is size L, so G002 is picked as L while it
            // was ordered as S.
            TestDatabase.Sql("insert into ks2_retailordergoods (autoid, retailorderid, goods_no, colorid, long, size, quantity) values"
                + " ('A201', 'R201', 'G001', '01', '', 'M', 2), ('A202', 'R201', 'G002', '01', '', 'S', 1)");
            TestDatabase.Sql("insert into sorting (sortingid, retailorderid) values ('P201', 'R201');"
                + " insert into sortinggoods (sortinggoodsid, sortingid, goods_no, quantity) values ('P20101', 'P201', 'G001', 1), ('P20102', 'P201', 'G002', 1);"
                + " insert into sortingdetail (sortinggoodsid, colorid, long, s2, s3) values ('P20101', '01', '', 1, null), ('P20102', '01', '', null, 1)");

            // R0001 and R0002 already match, so the check returns true with an empty message.
            // Adding R201 makes it false.
            Assert.True(delivery.CheckIsSortingWithRetailOrderMatch(TestDatabase.Ids("RetailOrderID", "R0001", "R0002").Tables[0], out string msg));
            Assert.Equal("", msg);

            Assert.False(delivery.CheckIsSortingWithRetailOrderMatch(TestDatabase.Ids("RetailOrderID", "R0001", "R201").Tables[0], out msg));
            // The first line is a header and each later line names one order, picking list, goods,
            // colour, inseam and size key whose quantities differ. The lines are sorted before
            // comparing because their order is not fixed.
            string[] lines = Lines(msg);
            Assert.Equal("购买数量和配货数量不一致:", lines[0]);
            // A size picked but not ordered shows as ordered 0 (G002 L), and a size ordered but
            // not picked shows as picked 0 (G002 S). This means the comparison runs over both
            // sides, not only over the order's lines.
            Assert.Equal(new[]
            {
                "订单[R201] 配货单[P201] 货号[G001] 颜色[01] 内长[] 尺码[M] 购买数量2 配货数量1",
                "订单[R201] 配货单[P201] 货号[G002] 颜色[01] 内长[] 尺码[L] 购买数量0 配货数量1",
                "订单[R201] 配货单[P201] 货号[G002] 颜色[01] 内长[] 尺码[S] 购买数量1 配货数量0",
            }, lines.Skip(1).OrderBy(l => l));
        }

        [Fact]
        public void AnOrderWithoutAPickingListIsListedUnlessTheCustomerShipsItAndOneOnSeveralListsOnce()
        {
            // R211 has an empty warehouse and no picking list, yet only R0003 is reported, so an
            // empty warehouse exempts an order from the no-picking-list rule.
            CheckSeed.Order("R211", "warehouse_no = ''");
            TestDatabase.Sql("insert into ks2_retailordergoods (autoid, retailorderid, goods_no, colorid, long, size, quantity) values ('A211', 'R211', 'G001', '01', '', 'S', 1)");

            Assert.False(delivery.CheckIsSortingWithRetailOrderMatch(TestDatabase.Ids("RetailOrderID", "R0003", "R211", "R0002").Tables[0], out DataTable noMatch, out string msg));

            // TrimEnd drops the separator left after the last entry. The table form gives one row
            // per order: the id and the bare reason.
            Assert.Equal("订单“R0003”无配货单", msg.TrimEnd());
            DataRow row = Assert.Single(noMatch.Rows.Cast<DataRow>());
            Assert.Equal(new object[] { "R0003", "无配货单" }, row.ItemArray);
            Assert.True(delivery.CheckIsSortingWithRetailOrderMatch(TestDatabase.Ids("RetailOrderID", "R211").Tables[0], out noMatch, out msg));
            Assert.Empty(noMatch.Rows);

            // An order on three picking lists is named once, in both forms.
            CheckSeed.Order("R212");
            // Three picking lists for one order still give a single message and a single table
            // row, checked through both overloads.
            TestDatabase.Sql("insert into sorting (sortingid, retailorderid) values ('P212', 'R212'), ('P213', 'R212'), ('P214', 'R212')");
            Assert.False(delivery.CheckIsSortingWithRetailOrderMatch(TestDatabase.Ids("RetailOrderID", "R212").Tables[0], out noMatch, out msg));
            Assert.Equal("订单“R212”包含多张配货单", msg);
            Assert.Equal(new object[] { "R212", "包含多张配货单" }, Assert.Single(noMatch.Rows.Cast<DataRow>()).ItemArray);
            Assert.False(delivery.CheckIsSortingWithRetailOrderMatch(TestDatabase.Ids("RetailOrderID", "R212").Tables[0], out msg));
            Assert.Equal("订单“R212”包含多张配货单", msg);
        }

        [Fact]
        public void RefundedLinesAreLeftOutOfTheOrderedQuantityUnlessTheStoreLetsThemBePicked()
        {
            // R221 ordered G001/01/S x1 (refunded) and G002/01/M x1; only the second is picked
            CheckSeed.Order("R221");
            // Going by the first result, a WAIT_SELLER_AGREE line is left out of the ordered
            // quantity, while a WAIT_SELLER_ANSWER line is still counted and matches its picked 1.
            TestDatabase.Sql("insert into ks2_retailordergoods (autoid, retailorderid, goods_no, colorid, long, size, quantity, refundstatus) values"
                + " ('A221', 'R221', 'G001', '01', '', 'S', 1, 'WAIT_SELLER_AGREE'), ('A222', 'R221', 'G002', '01', '', 'M', 1, 'WAIT_SELLER_ANSWER')");
            TestDatabase.Sql("insert into sorting (sortingid, retailorderid) values ('P221', 'R221');"
                + " insert into sortinggoods (sortinggoodsid, sortingid, goods_no, quantity) values ('P22101', 'P221', 'G002', 1);"
                + " insert into sortingdetail (sortinggoodsid, colorid, long, s2) values ('P22101', '01', '', 1)");

            Assert.True(delivery.CheckIsSortingWithRetailOrderMatch(TestDatabase.Ids("RetailOrderID", "R221").Tables[0], out DataTable noMatch, out string msg));

            // Once the store allows refunded goods to be picked, the refunded G001/S line counts
            // as ordered 1 against picked 0. This option row is left in place, and
            // OfflineRefundCheckTests deletes it in its constructor.
            CheckSeed.StoreOption("KS2_RefundGoodsCanSorting", "TRUE");
            Assert.False(delivery.CheckIsSortingWithRetailOrderMatch(TestDatabase.Ids("RetailOrderID", "R221").Tables[0], out noMatch, out msg));
            DataRow row = Assert.Single(noMatch.Rows.Cast<DataRow>());
            Assert.Equal(new object[] { "R221", "订单[R221] 配货单[P221] 货号[G001] 颜色[01] 内长[] 尺码[S] 购买数量1 配货数量0" }, row.ItemArray);
        }
    }

    /// <summary>
    /// The platform order's lines can ship, the split family's unfinished orders, the whole
    /// platform order shipped.
    /// </summary>
    public class PlatformOrderCheckTests : IClassFixture<TestDatabase>
    {
        private readonly KS2_RetailOrderDelivery delivery = new KS2_RetailOrderDelivery();

        [Fact]
        public void AnOrderCanShipItsPlatformOrdersLinesOncePickedOrForAStore()
        {
            // R301 and R302, split off R0003 (T1003), have picked lines: E4, a line of R0003, and E9, a line of their own
            CheckSeed.Order("R301", "eorderid = 'T1003', splitretailorderid = 'R0003'");
            CheckSeed.Order("R302", "eorderid = 'T1003', splitretailorderid = 'R0003'");
            TestDatabase.Sql("insert into ks2_retailordergoods (autoid, retailorderid, goods_no, colorid, long, size, quantity, eordergoodsid) values"
                + " ('A301', 'R301', 'G002', '01', '', 'S', 3, 'E4'), ('A302', 'R302', 'G002', '01', '', 'S', 1, 'E9');"
                + " insert into ks2_sortingtemp values ('R301', 'A301', 'P301'), ('R302', 'A302', 'P302')");

            // True for R301, false for R302 and false for R0003 until R0003 gets a customer_id. An
            // unknown pairing (T1002 with R0001) is false.
            Assert.True(delivery.CheckEorderIDCanDelivery("T1001", "R0001"));
            Assert.True(delivery.CheckEorderIDCanDelivery("T1003", "R301"));
            Assert.False(delivery.CheckEorderIDCanDelivery("T1003", "R302"));
            Assert.False(delivery.CheckEorderIDCanDelivery("T1002", "R0001"));
            Assert.False(delivery.CheckEorderIDCanDelivery("T1003", "R0003"));

            TestDatabase.Sql("update ks2_retailorder set customer_id = 'C02' where retailorderid = 'R0003'");
            Assert.True(delivery.CheckEorderIDCanDelivery("T1003", "R0003"));
        }

        [Fact]
        public void TheUnfinishedOrdersOfASplitFamilyAreCounted()
        {
            // R401 split into R402 (R404 split from it in turn) and R403; R405 is done, R403 only half
            CheckSeed.Order("R401", "issplit = true");
            CheckSeed.Order("R402", "splitretailorderid = 'R401'");
            CheckSeed.Order("R403", "splitretailorderid = 'R401', orderstatusid = 5, operatorstatusid = 3");
            CheckSeed.Order("R404", "splitretailorderid = 'R402', orderstatusid = 2, operatorstatusid = 0");
            CheckSeed.Order("R405", "splitretailorderid = 'R402', orderstatusid = 5, operatorstatusid = 5");

            // The expected counts fix how the family is walked: 2 from the root R401 and 1 from
            // R404. An order with no split family, or one that does not exist (R999), gives 0 and
            // not an exception.
            Assert.Equal(2, delivery.GetIsNotDeliverySplitRetailOrderByRetailOrderID("R401"));
            Assert.Equal(1, delivery.GetIsNotDeliverySplitRetailOrderByRetailOrderID("R404"));
            Assert.Equal(0, delivery.GetIsNotDeliverySplitRetailOrderByRetailOrderID("R0001"));
            Assert.Equal(0, delivery.GetIsNotDeliverySplitRetailOrderByRetailOrderID("R999"));
        }

        [Fact]
        public void ThePlatformOrderIsCompleteWhenEveryOtherOrderOfItHasShipped()
        {
            // T501 on platform 1 is shipped as R501 and R502; R503, split, does not count
            CheckSeed.Order("R501", "eorderid = 'T501', platformid = 1");
            CheckSeed.Order("R502", "eorderid = 'T501', platformid = 1");
            // R503 is marked as split and has operator status 0. It never stops the check from
            // passing, so split orders are left out.
            CheckSeed.Order("R503", "eorderid = 'T501', platformid = 1, issplit = true, operatorstatusid = 0");

            // False while R502 is still at operator status 3. The order being checked is itself
            // excluded, which is why R501 passes and R502 fails once R502 alone reaches 5.
            Assert.False(delivery.CheckingCompletelyDeliver("R501", "T501", 1));

            TestDatabase.Sql("update ks2_retailorder set operatorstatusid = 5 where retailorderid = 'R502'");
            Assert.True(delivery.CheckingCompletelyDeliver("R501", "T501", 1));
            Assert.False(delivery.CheckingCompletelyDeliver("R502", "T501", 1));
        }
    }

    /// <summary>
    /// Refunds that block shipping.
    /// </summary>
    public class OfflineRefundCheckTests : IClassFixture<TestDatabase>
    {
        private readonly KS2_RetailOrderDelivery delivery = new KS2_RetailOrderDelivery();

        public OfflineRefundCheckTests()
        {
            // Runs before every test of this class, so each test starts without the store's
            // refunded-goods-can-be-picked option, whatever an earlier test or class left behind.
            TestDatabase.Sql("delete from ks2_options where kscustomer_id = 'KS02' and key = 'KS2_RefundGoodsCanSorting'");
        }

        /// <summary>
        /// R{n} with lines G001/01/S on picking list P{n}1 and G002/01/M (refund status given) on P{n}2.
        /// </summary>
        private static void SeedOrder(string n, string refundStatus)
        {
            CheckSeed.Order($"R{n}");
            // Each line goes into ks2_sortingtemp on its own picking list. The G002 line, whose
            // refund status is given, sits alone on P{n}2. Going by the sizes, s1 holds size S and
            // s2 holds size M.
            TestDatabase.Sql("insert into ks2_retailordergoods (autoid, retailorderid, goods_no, colorid, long, size, barcode, quantity, refundstatus) values"
                + $" ('A{n}1', 'R{n}', 'G001', '01', '', 'S', 'G00101S', 1, null), ('A{n}2', 'R{n}', 'G002', '01', '', 'M', 'G00201M', 1, '{refundStatus}');"
                + $" insert into ks2_sortingtemp values ('R{n}', 'A{n}1', 'P{n}1'), ('R{n}', 'A{n}2', 'P{n}2');"
                + $" insert into sorting (sortingid, retailorderid) values ('P{n}1', 'R{n}'), ('P{n}2', 'R{n}');"
                + $" insert into sortinggoods (sortinggoodsid, sortingid, goods_no, quantity) values ('P{n}101', 'P{n}1', 'G001', 1), ('P{n}201', 'P{n}2', 'G002', 1);"
                + $" insert into sortingdetail (sortinggoodsid, colorid, long, s1, s2) values ('P{n}101', '01', '', 1, null), ('P{n}201', '01', '', null, 1)");
        }

        /// <summary>
        /// Builds the one-row goods filter that the check matches against order lines, with an
        /// empty Long to match the seeded lines.
        /// </summary>
        private static DataTable Goods(string goodsNo, string colorId, string size)
        {
            var table = new DataTable();
            foreach (string column in new[] { "Goods_no", "ColorID", "Long", "Size" })
            {
                table.Columns.Add(column);
            }
            table.Rows.Add(goodsNo, colorId, "", size);
            return table;
        }

        [Fact]
        public void ARefundedLineBlocksShippingOfItsPickingList()
        {
            SeedOrder("601", "SUCCESS");

            // True means shipping is blocked. With no filter the whole order is blocked. A picking
            // list or goods filter blocks only when it reaches the refunded G002/M line, so P6011
            // and G001/S pass.
            Assert.True(delivery.CheckOfflineRefunseStatus("R601"));
            Assert.True(delivery.CheckOfflineRefunseStatus("R601", "P6012"));
            Assert.False(delivery.CheckOfflineRefunseStatus("R601", "P6011"));
            Assert.True(delivery.CheckOfflineRefunseStatus("R601", "", Goods("G002", "01", "M")));
            Assert.False(delivery.CheckOfflineRefunseStatus("R601", "", Goods("G001", "01", "S")));
            Assert.False(delivery.CheckOfflineRefunseStatus("R0001"));
        }

        [Fact]
        public void ARefundWaitingForTheSellerBlocksUnlessTheStoreLetsItBePicked()
        {
            SeedOrder("611", "WAIT_SELLER_AGREE");
            Assert.True(delivery.CheckOfflineRefunseStatus("R611"));
            // Only the values "1" and "TRUE" unblock a waiting refund. "0" blocks it again, and
            // each call replaces the row the previous one wrote.
            CheckSeed.StoreOption("KS2_RefundGoodsCanSorting", "1");
            Assert.False(delivery.CheckOfflineRefunseStatus("R611"));
            CheckSeed.StoreOption("KS2_RefundGoodsCanSorting", "TRUE");
            Assert.False(delivery.CheckOfflineRefunseStatus("R611"));
            CheckSeed.StoreOption("KS2_RefundGoodsCanSorting", "0");
            Assert.True(delivery.CheckOfflineRefunseStatus("R611"));
        }

        [Fact]
        public void ARefundedLineNotYetPickedBlocksOnlyAStoresOrder()
        {
            CheckSeed.Order("R621");
            TestDatabase.Sql("insert into ks2_retailordergoods (autoid, retailorderid, goods_no, colorid, long, size, quantity, refundstatus) values ('A621', 'R621', 'G001', '01', '', 'S', 1, 'SUCCESS')");
            // The refunded line has no ks2_sortingtemp row. It does not block until the order gets
            // a customer_id, which then makes the same check return true.
            Assert.False(delivery.CheckOfflineRefunseStatus("R621"));
            TestDatabase.Sql("update ks2_retailorder set customer_id = 'C02' where retailorderid = 'R621'");
            Assert.True(delivery.CheckOfflineRefunseStatus("R621"));
        }

        [Fact]
        public void TheBatchFormListsTheBlockedOrders()
        {
            SeedOrder("631", "SUCCESS");
            SeedOrder("632", "WAIT_SELLER_AGREE");
            // R0001 and R0003 are present to show that orders without refunds are left out of the
            // result table.
            DataSet ds = TestDatabase.Ids("RetailOrderID", "R0001", "R631", "R632", "R0003");

            var result = delivery.CheckOfflineRefunseStatus(ds);

            // Rows are sorted because the check does not guarantee their order. With the option
            // unset, both the SUCCESS and the WAIT_SELLER_AGREE order are listed.
            Assert.Equal(new[] { "R631", "R632" }, result.Result.Tables[0].Rows.Cast<DataRow>().Select(r => (string)r["RetailOrderID"]).OrderBy(id => id));
            CheckSeed.StoreOption("KS2_RefundGoodsCanSorting", "TRUE");
            // The same DataSet is reused. The option now lets the waiting refund through, while
            // R631's completed refund still blocks.
            result = delivery.CheckOfflineRefunseStatus(ds);
            Assert.Equal(new[] { "R631" }, result.Result.Tables[0].Rows.Cast<DataRow>().Select(r => (string)r["RetailOrderID"]));
        }
    }
}
