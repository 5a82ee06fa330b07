/*
 * Tests KS2_RetailOrderDelivery's goods-to-pick listing and its two stock checks against rows
 * seeded straight into a shared TestDatabase fixture. StockCase builds picking lists, stock ledger
 * movements and store orders as interpolated SQL. Its Lines method flattens a result table into
 * sorted "a|b|c" strings, so each assertion compares whole result sets whatever order the rows
 * come back in. Each test inserts rows under its own ids (W11, P12, C13 and so on) and also reads
 * rows it does not insert, such as P700000001, R0001, W01 and W02. Because the database is shared,
 * any global option a test sets is removed again afterwards.
 */
using System.Data;
using System.Linq;
using Torvoza.Kingshop.NewDal;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Seeding and reading helpers of the goods-to-pick and stock-check tests. Sizes S, M, L are
    /// the size slots S1, S2, S3 of size class SC.
    /// </summary>
    internal static class StockCase
    {
        /// <summary>
        /// Writes one picking-list header, one goods line and its size detail. The goods line id is
        /// sortingId, a dash, then goods and colour, so ("P11", "W11", false, "G001", "01", 2, 3,
        /// 0) gives P11-G00101 with quantity 5. The shipped flag goes into the header's flag
        /// column.
        /// </summary>
        public static void PickingList(string sortingId, string warehouse, bool shipped, string goods, string colorId, int s, int m, int l)
        {
            // A C# bool interpolates as True or False, which PostgreSQL takes as a boolean
            // literal.
            TestDatabase.Sql($@"insert into sorting (sortingid, warehouse_no, flag) values ('{sortingId}', '{warehouse}', {shipped});
                insert into sortinggoods (sortinggoodsid, sortingid, goods_no, quantity) values ('{sortingId}-{goods}{colorId}', '{sortingId}', '{goods}', {s + m + l});
                insert into sortingdetail (sortinggoodsid, colorid, long, s1, s2, s3) values ('{sortingId}-{goods}{colorId}', '{colorId}', '', {s}, {m}, {l})");
        }

        /// <summary>A movement of the warehouse stock ledger (or of a store's, when store is true).</summary>
        public static void Stock(string stockCode, string place, string goods, string colorId, int s, int m, int l, bool store = false, string date = "localtimestamp")
        {
            // A store movement goes to customerstock and customerstockdetail keyed by customer_id
            // instead of warehouse_no.
            string prefix = store ? "customer" : "", placeColumn = store ? "customer_id" : "warehouse_no";
            // The date is spliced in unquoted, so it must be an SQL expression such as
            // localtimestamp + interval '2 days'. Negative sizes record an outbound movement.
            TestDatabase.Sql($@"insert into {prefix}stock (stockcode, {placeColumn}, goods_no, quantity, stockdate) values ('{stockCode}', '{place}', '{goods}', {s + m + l}, {date});
                insert into {prefix}stockdetail (stockcode, colorid, long, s1, s2, s3) values ('{stockCode}', '{colorId}', '', {s}, {m}, {l})");
        }

        /// <summary>A store order in process (operator status 3) with one goods line.</summary>
        public static void StoreOrder(string orderId, string store, string shop, string goods, string colorId, string size, int quantity, string refundStatus = null)
        {
            // Because of on conflict do nothing, repeated calls with one orderId add goods lines
            // to a single order. Those calls leave the first header's store and shop unchanged. A
            // null refundStatus becomes SQL null, and any other value is quoted.
            TestDatabase.Sql($@"insert into ks2_retailorder (retailorderid, kscustomer_id, customer_id, platformid, orderstatusid, operatorstatusid)
                  values ('{orderId}', '{shop}', '{store}', 1, 2, 3) on conflict do nothing;
                insert into ks2_retailordergoods (retailorderid, goods_no, colorid, long, size, quantity, refundstatus)
                  values ('{orderId}', '{goods}', '{colorId}', '', '{size}', {quantity}, {(refundStatus == null ? "null" : "'" + refundStatus + "'")})");
        }

        /// <summary>The rows as "a|b|c" lines, sorted.</summary>
        public static string[] Lines(DataTable table, params string[] columns)
        {
            // With no columns given, every table column is used in table order. A DBNull value
            // prints as an empty string. Ordinal sorting means expected arrays must be written in
            // ordinal order, for example L before S.
            return table.Rows.Cast<DataRow>()
                .Select(row => string.Join("|", (columns.Length == 0 ? table.Columns.Cast<DataColumn>().Select(c => c.ColumnName) : columns).Select(c => row[c])))
                .OrderBy(line => line, System.StringComparer.Ordinal).ToArray();
        }
    }

    /// <summary>
    /// Goods to pick for picking lists; the goods lines of one order.
    /// </summary>
    public class DeliveryGoodsTests : IClassFixture<TestDatabase>
    {
        private readonly KS2_RetailOrderDelivery delivery = new KS2_RetailOrderDelivery();

        /// <summary>
        /// Rows come out one per picking list, goods, colour and size. The size slot is turned into
        /// its size name, and goods and colour names and the HelpRemember code are joined in.
        /// </summary>
        [Fact]
        public void GoodsToPickForTwoPickingListsBySizeName()
        {
            // a second line of the same goods and colour on P700000002 is added to its sizes
            TestDatabase.Sql(@"insert into sortinggoods values ('P70000000200002', 'P700000002', 'G001', 100, 3, 1);
                insert into sortingdetail (sortinggoodsid, colorid, long, s1, s2, s3) values ('P70000000200002', '01', '', 1, null, 2)");
            // P7OTHER is not among the requested ids, so its G002 line must not show up.
            StockCase.PickingList("P7OTHER", "W01", false, "G002", "01", 5, 0, 0);

            // Only the picking lists named in the id set are read.
            var result = delivery.GetDeliveryGoods(TestDatabase.Ids("SortingID", "P700000001", "P700000002"));

            Assert.Equal(new[]
            {
                "P700000001|G001|T恤|01|黑色||S|2|tx",
                "P700000001|G002|长裤|01|黑色||M|1|ck",
                "P700000002|G001|T恤|01|黑色||L|3|tx",
                "P700000002|G001|T恤|01|黑色||S|1|tx",
            }, StockCase.Lines(result.Result.Tables[0], "SortingID", "Goods_No", "Goods_Name", "ColorID", "Color", "Long", "Size", "Quantity", "HelpRemember"));
        }

        [Fact]
        public void GoodsLinesOfOneOrder()
        {
            // The string overload takes one order id and returns that order's goods lines, each
            // with its AutoID and EOrderGoodsID.
            DataTable lines = delivery.GetDeliveryGoods("R0001").Tables[0];

            Assert.Equal(new[] { "A1|G001|01|S|2|E1", "A2|G002|01|M|1|E2" },
                StockCase.Lines(lines, "AutoID", "Goods_No", "ColorID", "Size", "Quantity", "EOrderGoodsID"));
            // An unknown order yields an empty table rather than an error.
            Assert.Empty(delivery.GetDeliveryGoods("R9999").Tables[0].Rows);
        }
    }

    /// <summary>
    /// Stock check before shipping, against warehouse stock (picking lists) and store stock
    /// (orders).
    /// </summary>
    public class StockCheckTests : IClassFixture<TestDatabase>
    {
        private readonly KS2_RetailOrderDelivery delivery = new KS2_RetailOrderDelivery();

        /// <summary>
        /// ImportQty is the stock available, CurrentQty the quantity going out, and DifferentQty
        /// their difference. For example, 1 in stock against 2 out gives -1. Only rows with a
        /// shortfall are returned.
        /// </summary>
        private static readonly string[] WarehouseColumns = { "仓库编号", "Goods_No", "Goods_Name", "ColorID", "Color", "Long", "Size", "ImportQty", "CurrentQty", "DifferentQty" };

        private static readonly string[] StoreColumns = { "店铺编号", "Goods_No", "Goods_Name", "ColorID", "Color", "Long", "Size", "ImportQty", "CurrentQty", "DifferentQty" };

        [Fact]
        public void WarehouseShortfallIsReportedWithStockAndOutboundQuantity()
        {
            TestDatabase.Sql("insert into warehouse values ('W11', false, null, 'C00')");
            // S receives 3 and M receives 5; the next movement takes 2 of S out.
            StockCase.Stock("W11IN1", "W11", "G001", "01", 3, 5, 0);
            StockCase.Stock("W11OUT", "W11", "G001", "01", -2, 0, 0);
            StockCase.Stock("W11IN2", "W11", "G001", "01", 9, 0, 0, date: "localtimestamp + interval '2 days'");
            // P11 itself sends out 2 of S and 3 of M.
            StockCase.PickingList("P11", "W11", false, "G001", "01", 2, 3, 0);

            // P700000001 is checked too, but W01's stock covers it, so it adds no row.
            DataTable result = delivery.GetCheckStockResult(TestDatabase.Ids("SortingID", "P11", "P700000001"));

            // S: stock to today 3 - 2 = 1 (the later receipt not counted) for 2 out; M: 5 for 3; W01 has 10 of each
            Assert.Equal(new[] { "W11|G001|T恤|01|黑色||S|1|2|-1" }, StockCase.Lines(result, WarehouseColumns));
        }

        [Fact]
        public void StockControlModeOneComparesUsableStock()
        {
            TestDatabase.Sql(@"insert into warehouse values ('W12', false, null, 'C00');
                insert into ks2_retailorder (retailorderid, kscustomer_id, warehouse_no, platformid, orderstatusid, operatorstatusid, ismerge, issplit)
                  values ('R12', 'KS01', 'W12', 1, 2, 0, false, false);
                insert into ks2_retailordergoods (retailorderid, goods_no, colorid, long, size, quantity) values ('R12', 'G002', '01', '', 'M', 3)");
            StockCase.Stock("W12IN", "W12", "G002", "01", 0, 10, 0);
            StockCase.PickingList("P12", "W12", false, "G002", "01", 0, 4, 0);
            StockCase.PickingList("P12OTHER", "W12", false, "G002", "01", 0, 5, 0);
            // The shipped list's 50 must not count against stock. If it did, mode 1 would already
            // report a shortfall at the next assertion.
            StockCase.PickingList("P12SHIPPED", "W12", true, "G002", "01", 0, 50, 0);
            DataSet sortings = TestDatabase.Ids("SortingID", "P12");

            // mode 0: stock 10 covers the 4 out
            Assert.Empty(delivery.GetCheckStockResult(sortings).Rows);

            // mode 1: usable = 10 - 4 - 5 held by the unshipped picking lists = 1
            TestDatabase.Sql("insert into warehouseoptions values ('W12', 'Ware_StockControlMode', '1')");
            // In mode 1 the list's own quantity is added back to usable stock, giving ImportQty 1
            // + 4 = 5 against 4 out, so nothing is reported.
            Assert.Empty(delivery.GetCheckStockResult(sortings).Rows);

            // KS_isUnExcludleAllOrder: the new order R12 without picking list holds 3 more: usable -2, stock for the list 2
            TestDatabase.Sql("insert into options values ('KS_isUnExcludleAllOrder', '1')");
            // The options row has no warehouse key and applies to every test, so it is removed
            // even when the assertion fails.
            try
            {
                // Here ImportQty is usable -2 plus the list's own 4, which is 2; against 4 out
                // that gives DifferentQty -2.
                Assert.Equal(new[] { "W12|G002|长裤|01|黑色||M|2|4|-2" }, StockCase.Lines(delivery.GetCheckStockResult(sortings), WarehouseColumns));
            }
            finally
            {
                TestDatabase.Sql("delete from options where name = 'KS_isUnExcludleAllOrder'");
            }
        }

        [Fact]
        public void StoreShortfallIsReportedWithStockAndOrderQuantity()
        {
            // C11 has false in the fourth column, so the store does not allow negative stock
            // (compare C12 below).
            TestDatabase.Sql("insert into customer values ('C11', '自营', 1, false, 'C00')");
            StockCase.Stock("C11IN", "C11", "G001", "02", 0, 4, 2, store: true);
            // Both calls write into one order R11, with L 3 and M 4.
            StockCase.StoreOrder("R11", "C11", "KS01", "G001", "02", "L", 3);
            StockCase.StoreOrder("R11", "C11", "KS01", "G001", "02", "M", 4);

            // R0001 is also checked, and its store stock covers it.
            DataTable result = delivery.GetCheckCustomerStockResult(TestDatabase.Ids("RetailOrderID", "R11", "R0001"));

            // L: store stock 2 for 3 ordered (usable 2 - 3 = -1); M: 4 for 4
            Assert.Equal(new[] { "C11|G001|T恤|02|白色||L|2|3|-1" }, StockCase.Lines(result, StoreColumns));

            // Cust_ReCalcStockType "0": the ledger alone, orders not held, only a negative stock is short (L: 2 - 4 = -2)
            TestDatabase.Sql("insert into customeroptions values ('C11', 'Cust_ReCalcStockType', '0')");
            StockCase.Stock("C11OUT", "C11", "G001", "02", 0, 0, -4, store: true);
            result = delivery.GetCheckCustomerStockResult(TestDatabase.Ids("RetailOrderID", "R11"));
            // With the ledger at L 2 - 4 = -2, ImportQty is that figure plus the order's own 3,
            // which is 1, against 3 ordered. M keeps 4 in the ledger and is not reported.
            Assert.Equal(new[] { "C11|G001|L|1|3" }, StockCase.Lines(result, "店铺编号", "Goods_No", "Size", "ImportQty", "CurrentQty"));
        }

        [Fact]
        public void PlacesThatAllowNegativeStockReportNothing()
        {
            // The true in the fourth column makes C12 a store that may go negative.
            TestDatabase.Sql("insert into customer values ('C12', '自营', 1, true, 'C00')");
            // W02 is a warehouse that allows negative stock, so 5 out with no stock raises
            // nothing.
            StockCase.PickingList("P12W02", "W02", false, "G001", "01", 5, 0, 0);
            StockCase.StoreOrder("R12C12", "C12", "KS01", "G001", "01", "S", 5);

            Assert.Empty(delivery.GetCheckStockResult(TestDatabase.Ids("SortingID", "P12W02")).Rows);
            Assert.Empty(delivery.GetCheckCustomerStockResult(TestDatabase.Ids("RetailOrderID", "R12C12")).Rows);
        }

        [Fact]
        public void RefundLinesAreLeftOutUnlessTheShopSortsThem()
        {
            // ks2_customer links shop KS13 to store C13, and KS13's ks2_options are read when the
            // store's lines are checked.
            TestDatabase.Sql("insert into customer values ('C13', '自营', 1, false, 'C00'); insert into ks2_customer (kscustomer_id, customer_id) values ('KS13', 'C13')");
            StockCase.StoreOrder("R13", "C13", "KS13", "G002", "01", "S", 1, "WAIT_SELLER_AGREE");
            StockCase.StoreOrder("R13", "C13", "KS13", "G002", "01", "M", 1, "SUCCESS");
            DataSet orders = TestDatabase.Ids("RetailOrderID", "R13");

            // C13 has no stock, yet nothing is reported, because both lines are in refund.
            Assert.Empty(delivery.GetCheckCustomerStockResult(orders).Rows);

            // the shop's KS2_RefundGoodsCanSorting keeps the line waiting for the seller ('1' or 'TRUE'); refunded lines stay out
            foreach (string data in new[] { "1", "TRUE" })
            {
                // The delete runs first so each pass leaves a single KS2_RefundGoodsCanSorting
                // row.
                TestDatabase.Sql($"delete from ks2_options where kscustomer_id = 'KS13'; insert into ks2_options values ('KS13', 'KS2_RefundGoodsCanSorting', '{data}')");
                // Only the S line, whose refund is waiting for the seller, is checked: 0 in stock
                // against 1. The M line, refunded with SUCCESS, stays out.
                Assert.Equal(new[] { "C13|G002|S|0|1" }, StockCase.Lines(delivery.GetCheckCustomerStockResult(orders), "店铺编号", "Goods_No", "Size", "ImportQty", "CurrentQty"));
            }
        }

        [Fact]
        public void BundleMainItemsAreNotChecked()
        {
            // The goodsgroup row ties G001 colour 02 size M, the bundle's main item, to size S of
            // the same goods and colour with quantity 1.
            TestDatabase.Sql(@"insert into warehouse values ('W14', false, null, 'C00'); insert into customer values ('C14', '自营', 1, false, 'C00');
                insert into ks2_goodsgroup values ('G001', '02', '', 'M', 'G001', '02', '', 'S', 1)");
            StockCase.PickingList("P14", "W14", false, "G001", "02", 1, 1, 0);
            StockCase.StoreOrder("R14", "C14", "KS01", "G001", "02", "S", 1);
            StockCase.StoreOrder("R14", "C14", "KS01", "G001", "02", "M", 1);

            // Only S is checked, at 0 against 1 out. The M line is skipped, and its quantity is
            // not added to S.
            Assert.Equal(new[] { "W14|G001|S|0|1" }, StockCase.Lines(delivery.GetCheckStockResult(TestDatabase.Ids("SortingID", "P14")), "仓库编号", "Goods_No", "Size", "ImportQty", "CurrentQty"));
            // Store orders are treated the same way: the M line is not checked and S is reported
            // with 1 ordered.
            Assert.Equal(new[] { "C14|G001|S|0|1" }, StockCase.Lines(delivery.GetCheckCustomerStockResult(TestDatabase.Ids("RetailOrderID", "R14")), "店铺编号", "Goods_No", "Size", "ImportQty", "CurrentQty"));
        }
    }
}
