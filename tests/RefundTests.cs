/*
 * Tests of refunded goods met at shipping, over orders built by SeedOrder from barcodes. They
 * cover listing refunded goods still in picking, listing orders refunded in full, and stripping
 * refunded goods from picking lists with a note in the list's remark. They also cover the rule
 * that the gifts of a merged order refunded in full count as refunded, and returning refunding
 * orders restored to status 0 and locked. Assertions compare sorted text rows, because the methods
 * fix no row order.
 */
using System.Data;
using System.Linq;
using System.Text;
using Torvoza.Kingshop.NewDal;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Refunded goods met at shipping (listing and stripping them from picking).
    /// </summary>
    public class RefundedGoodsTests : IClassFixture<TestDatabase>
    {
        private readonly KS2_RetailOrderDelivery delivery = new KS2_RetailOrderDelivery();

        /// <summary>
        /// Order id of customer KS01 (express X+id) at the operator status, merged into mergeInto; its lines
        /// (barcode, quantity, refund status, gift) get ids id-1, id-2…; when picked, all are on picking list P+id
        /// (goods P+id+goods no, remark 'picked').
        /// </summary>
        internal static void SeedOrder(string id, int status, string mergeInto, bool picked, params (string BarCode, int Quantity, string Refund, bool Gift)[] lines)
        {
            // Ids, status and merge target are spliced into the SQL as written, so only fixed test
            // values are passed.
            var sql = new StringBuilder($"insert into ks2_retailorder (retailorderid, eorderid, kscustomer_id, operatorstatusid, expressno, mergeretailorderid, buyerno, receivername, islock)"
                + $" values ('{id}', 'E{id}', 'KS01', {status}, 'X{id}', {(mergeInto == null ? "null" : "'" + mergeInto + "'")}, 'b{id}', 'n{id}', false);");
            // Goods, colour, long and size of each line come from the barcode table; a barcode
            // missing there inserts no line.
            for (int i = 0; i < lines.Length; i++)
                sql.Append($"insert into ks2_retailordergoods (autoid, retailorderid, goods_no, colorid, long, size, barcode, quantity, refundstatus, isgiftgoods)"
                    + $" select '{id}-{i + 1}', '{id}', goods_no, colorid, long, size, barcode, {lines[i].Quantity}, {(lines[i].Refund == null ? "null" : "'" + lines[i].Refund + "'")}, {lines[i].Gift}"
                    + $" from barcode where barcode = '{lines[i].BarCode}';");
            // Picking quantities are summed per goods, and per goods, colour and long. vgoodssize
            // maps each size to its column S1, S2 or S3. Each order line is linked to the picking
            // list through ks2_sortingtemp.
            if (picked)
                sql.Append($@"insert into sorting (sortingid, retailorderid, flag, remark) values ('P{id}', '{id}', false, 'picked');
insert into sortinggoods (sortinggoodsid, sortingid, goods_no, quantity) select 'P{id}' || goods_no, 'P{id}', goods_no, sum(quantity) from ks2_retailordergoods where retailorderid = '{id}' group by goods_no;
insert into sortingdetail (sortinggoodsid, colorid, long, s1, s2, s3) select 'P{id}' || g.goods_no, g.colorid, g.long, sum(case z.fieldname when 'S1' then g.quantity end),
  sum(case z.fieldname when 'S2' then g.quantity end), sum(case z.fieldname when 'S3' then g.quantity end)
  from ks2_retailordergoods g join vgoodssize z on z.goods_no = g.goods_no and z.size = g.size where g.retailorderid = '{id}' group by g.goods_no, g.colorid, g.long;
insert into ks2_sortingtemp select retailorderid, autoid, 'P{id}' from ks2_retailordergoods where retailorderid = '{id}';");
            TestDatabase.Sql(sql.ToString());
        }

        /// <summary>
        /// Formats each row with the given pattern and sorts the results, so the comparisons do not
        /// depend on row order.
        /// </summary>
        private static string[] Texts(DataTable table, string format) => table.Rows.Cast<DataRow>().Select(r => string.Format(format, r.ItemArray)).OrderBy(s => s).ToArray();

        [Fact]
        public void RefundedGoodsStillInPickingAreListed()
        {
            SeedOrder("L1", 3, null, true, ("G00101S", 2, "SUCCESS", false), ("G00201M", 1, null, false));
            SeedOrder("L2", 3, null, true, ("G00101L", 1, null, false));
            DataTable rows = delivery.GetSortingTempRefundData(TestDatabase.Ids("RetailOrderID", "L1", "L2").Tables[0]).Tables[0];
            // Only the refunded line is listed, with order, goods, barcode and express number; L2
            // has no refund.
            Assert.Equal(new[] { "L1 G001 G00101S XL1" }, Texts(rows, "{0} {1} {2} {3}"));
        }

        [Fact]
        public void WholeRefundOrderIsListedAndPartRefundNot()
        {
            SeedOrder("W1", 3, null, true, ("G00101S", 2, "SUCCESS", false), ("G00201M", 1, "SUCCESS", false));
            SeedOrder("W2", 3, null, true, ("G00101S", 1, "SUCCESS", false), ("G00201M", 1, null, false));
            DataTable rows = delivery.GetWholeOrderRefundData(TestDatabase.Ids("RetailOrderID", "W1", "W2").Tables[0]).Tables[0];
            // W2 has one line not refunded, so only W1 counts as refunded in full.
            Assert.Equal(new[] { "W1" }, Texts(rows, "{0}"));
        }

        [Fact]
        public void StrippingLeavesTheRemainingSizesNotesItAndDropsEmptiedRows()
        {
            SeedOrder("U1", 3, null, true, ("G00101S", 2, "SUCCESS", false), ("G00101M", 1, null, false), ("G00101L", 1, "SUCCESS", false), ("G00201L", 1, "SUCCESS", false));
            // Without a note argument, the default note 强制发货剔除商品 is appended to the remark.
            delivery.UpdateSortingGoodsByRefund(TestDatabase.Ids("RetailOrderID", "U1").Tables[0]);
            // Of G001, S1 (2) and S3 (1) are refunded, leaving 1 in S2. G002's only line is
            // refunded, so its rows are dropped.
            Assert.Equal(new[] { "PU1G001 1 01 0 1 0" }, Texts(TestDatabase.Rows(
                "select g.sortinggoodsid, g.quantity, d.colorid, d.s1, d.s2, d.s3 from sortinggoods g join sortingdetail d on d.sortinggoodsid = g.sortinggoodsid where g.sortingid = 'PU1'"), "{0} {1} {2} {3} {4} {5}"));
            // Only the line not refunded stays linked to the picking list.
            Assert.Equal(new[] { "U1-2" }, Texts(TestDatabase.Rows("select kbautoid from ks2_sortingtemp where retailorderid = 'U1'"), "{0}"));
            // Each stripped goods row adds an entry opened by '[' that lists the refunded sizes
            // and quantities.
            Assert.Equal(new[] { "picked,强制发货剔除商品", "PU1G001货号:G001,颜色:01,内长,尺码:S1,数量:2尺码:S3,数量:1]", "PU1G002货号:G002,颜色:01,内长,尺码:S3,数量:1]" }, Remark("PU1"));
        }

        [Fact]
        public void GiftsOfAFullyRefundedMergedOrderCountAsRefunded()
        {
            SeedOrder("T1", 3, null, true, ("G00101S", 1, null, false), ("G00102M", 1, null, true), ("G00102S", 1, null, true));
            // S1 is merged into T1 and is refunded in full apart from its gift, so S1's gift
            // G00102M on T1 counts as refunded.
            SeedOrder("S1", 1, "T1", false, ("G00201L", 1, "SUCCESS", false), ("G00102M", 1, null, true));
            // S2 still has a line awaiting approval, so its gift G00102S does not count.
            SeedOrder("S2", 1, "T1", false, ("G00201S", 1, "SUCCESS", false), ("G00201M", 1, "WAIT_SELLER_AGREE", false), ("G00102S", 1, null, true));
            SeedOrder("W3", 3, null, true, ("G00101S", 1, "SUCCESS", false), ("G00102S", 1, null, true));
            SeedOrder("W4", 3, null, true, ("G00101S", 1, "WAIT_SELLER_AGREE", false));
            // W4's waiting line is not listed.
            Assert.Equal(new[] { "T1 G001 G00102M XT1" }, Texts(delivery.GetSortingTempRefundData(TestDatabase.Ids("RetailOrderID", "T1", "W4").Tables[0]).Tables[0], "{0} {1} {2} {3}"));
            // W3's only non-gift line is refunded, so W3 counts as a full refund despite its gift;
            // T1 does not.
            Assert.Equal(new[] { "W3" }, Texts(delivery.GetWholeOrderRefundData(TestDatabase.Ids("RetailOrderID", "T1", "W3", "W4").Tables[0]).Tables[0], "{0}"));
        }

        [Fact]
        public void StrippingTakesTheMergedGiftsAndLeavesWholeRefundOrders()
        {
            SeedOrder("T2", 3, null, true, ("G00101S", 1, "SUCCESS", false), ("G00201M", 1, null, false), ("G00102M", 1, null, true));
            SeedOrder("S3", 1, "T2", false, ("G00101L", 1, "SUCCESS", false), ("G00102M", 1, null, true));
            SeedOrder("W5", 3, null, true, ("G00101S", 1, "SUCCESS", false));
            // The note 剔除 replaces the default text.
            delivery.UpdateSortingGoodsByRefund(TestDatabase.Ids("RetailOrderID", "T2", "W5").Tables[0], "剔除");
            // T2 loses its refunded G001 S1 and the gift G00102M tied to fully refunded S3,
            // leaving G002. W5 is a full refund and is left as it was.
            Assert.Equal(new[] { "PT2G002 1 01 0 1 0", "PW5G001 1 01 1 0 0" }, Texts(TestDatabase.Rows("select g.sortinggoodsid, g.quantity, d.colorid, coalesce(d.s1, 0), coalesce(d.s2, 0), coalesce(d.s3, 0)"
                + " from sortinggoods g join sortingdetail d on d.sortinggoodsid = g.sortinggoodsid where g.sortingid in ('PT2', 'PW5')"), "{0} {1} {2} {3} {4} {5}"));
            Assert.Equal(new[] { "T2-2", "W5-1" }, Texts(TestDatabase.Rows("select kbautoid from ks2_sortingtemp where retailorderid in ('T2', 'W5')"), "{0}"));
            Assert.Equal(new[] { "picked,剔除", "PT2G001货号:G001,颜色:01,内长,尺码:S1,数量:1]", "PT2G001货号:G001,颜色:02,内长,尺码:S2,数量:1]" }, Remark("PT2"));
            // W5's remark is unchanged because nothing was stripped from it.
            Assert.Equal("picked", TestDatabase.Scalar("select remark from sorting where sortingid = 'PW5'"));
        }

        /// <summary>The picking list's remark split at '[', the entries sorted (their order is not fixed).</summary>
        private static string[] Remark(string sortingID)
        {
            // The first part is the original remark and its note; the '['-opened entries follow in
            // any order, so they are sorted.
            string[] parts = ((string)TestDatabase.Scalar($"select remark from sorting where sortingid = '{sortingID}'")).Split('[');
            return parts.Take(1).Concat(parts.Skip(1).OrderBy(s => s)).ToArray();
        }
    }

    /// <summary>
    /// Orders under refund among those to ship come back restored and locked.
    /// </summary>
    public class RefundOrdersTests : IClassFixture<TestDatabase>
    {
        [Fact]
        public void ARefundingOrderComesBackRestoredAndLocked()
        {
            // Shop KS01's KS2_RefundSortingType option is set to the value 1-自动锁单.
            TestDatabase.Sql("insert into ks2_options values ('KS01', 'KS2_RefundSortingType', '1-自动锁单')");
            // F1 is picked, at status 3, and has a line awaiting refund approval.
            RefundedGoodsTests.SeedOrder("F1", 3, null, true, ("G00101S", 2, "WAIT_SELLER_AGREE", false), ("G00201M", 1, null, false));
            // F2 is refunded but only at status 2, and must stay untouched.
            RefundedGoodsTests.SeedOrder("F2", 2, null, true, ("G00101S", 1, "SUCCESS", false));
            // Picked, but not refunding: it keeps its picking list, its status and its lock.
            RefundedGoodsTests.SeedOrder("F3", 3, null, true, ("G00101S", 1, null, false));
            DataSet input = TestDatabase.Ids("RetailOrderID", "F1", "F2", "F3");
            // The refunding orders come back in the table KS2_ApplyRefundOrders with order,
            // platform order, buyer and receiver.
            DataTable rows = new KS2_RetailOrderDelivery().GetRefundOrders(input).Tables["KS2_ApplyRefundOrders"];
            Assert.Equal(new[] { "F1 EF1 bF1 nF1" }, rows.Rows.Cast<DataRow>().Select(r => $"{r["RetailOrderID"]} {r["EOrderID"]} {r["BuyerNo"]} {r["ReceiverName"]}").OrderBy(s => s));
            // F1 is reset to status 0 and locked, its picking rows and links are deleted, and a
            // remark 还原 is logged under operator AutoSYSTEM. F2 and F3 keep status, lock and
            // picking rows.
            Assert.Equal(new[] { "F1 0 True 0 0 0 0 还原 AutoSYSTEM", "F2 2 False 1 1 1 1 ", "F3 3 False 1 1 1 1 " }, TestDatabase.Rows(@"select o.retailorderid, o.operatorstatusid, o.islock,
  (select count(*) from sorting s where s.retailorderid = o.retailorderid), (select count(*) from sortinggoods g where g.sortingid = 'P' || o.retailorderid),
  (select count(*) from sortingdetail d where d.sortinggoodsid like 'P' || o.retailorderid || '%'), (select count(*) from ks2_sortingtemp t where t.retailorderid = o.retailorderid),
  (select string_agg(l.remark || ' ' || l.operator, ',') from ks2_retailorderremarklog l where l.retailorderid = o.retailorderid)
  from ks2_retailorder o where o.retailorderid in ('F1', 'F2', 'F3') order by 1").Rows.Cast<DataRow>().Select(r => string.Join(" ", r.ItemArray)));
        }
    }
}
