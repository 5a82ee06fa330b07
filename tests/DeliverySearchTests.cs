/*
 * Checks the delivery search of KS2_RetailOrderDelivery against one TestDatabase shared by the
 * whole class. Helpers build the condition DataSet of ID/Data rows and seed picked orders with raw
 * SQL. They reduce the returned Sorting and SortingDetail tables to sorted strings, so the asserts
 * never depend on row order. Count, Page and Found wrap FindCount, FindByPageIndex and Find, with
 * the user admin by default, which the rights test shows sees every customer. Orders R0001 and
 * R0002 are there before any test seeds and serve the tests that pass no day.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Torvoza.Kingshop.NewDal;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Search the delivery screen (FindCount, FindByPageIndex, Find). Each test seeds its
    /// orders on a day of its own and searches that day, so the tests of the class do not meet.
    /// </summary>
    public class DeliverySearchTests : IClassFixture<TestDatabase>
    {
        /// <summary>
        /// xUnit builds a new test class instance for each test, so this object is never shared
        /// between tests; only the TestDatabase fixture and its rows are.
        /// </summary>
        private readonly KS2_RetailOrderDelivery delivery = new KS2_RetailOrderDelivery();

        /// <summary>The condition table as the screen sends it: ID/Data rows, with the day's date range when given.</summary>
        private static DataSet Condition(string day, params string[] idAndData)
        {
            var ds = new DataSet();
            DataTable table = ds.Tables.Add();
            table.Columns.Add("ID");
            table.Columns.Add("Data");
            // A null day adds no date rows, so a caller can give its own RetailOrderDateBegin/End
            // pairs. A day D gives D 00:00:00 to D 23:59:59, which covers the whole day.
            if (day != null)
            {
                table.Rows.Add("RetailOrderDateBegin", day + " 00:00:00");
                table.Rows.Add("RetailOrderDateEnd", day + " 23:59:59");
            }
            // idAndData is read as ID, Data pairs, so its length must be even; an odd last ID
            // would index past the end and throw.
            for (int i = 0; i < idAndData.Length; i += 2)
            {
                table.Rows.Add(idAndData[i], idAndData[i + 1]);
            }
            return ds;
        }

        /// <summary>
        /// An order picked (status 3) on picking list "P" + id: one line, G002 black size S, quantity 1;
        /// set = further columns of the order.
        /// </summary>
        private static void SeedPickedOrder(string id, string day, string ksCustomerID = "KS01", string sortingCustomerID = "C01",
            string warehouseNo = "W01", string set = null)
        {
            // Everything goes in one SQL batch: the order with orderstatusid 2 and
            // operatorstatusid 3, its single goods line, then the picking list, its goods and its
            // detail row with the quantity in s1. For id R0010 the keys become PR0010 and PR00101.
            // The optional update runs last, so it can overwrite any column inserted above, for
            // example setting receiveraddress to null.
            TestDatabase.Sql($@"insert into ks2_retailorder (retailorderid, eorderid, retailorderdate, kscustomer_id, platformid, orderstatusid,
                  operatorstatusid, logisticsid, receivername, receiveraddress)
                values ('{id}', 'E{id}', '{day} 09:00', '{ksCustomerID}', 1, 2, 3, 'L01', '孙八', '和平路5号');
              insert into ks2_retailordergoods (autoid, retailorderid, goods_no, colorid, long, size, barcode, quantity)
                values ('{id}A', '{id}', 'G002', '01', '', 'S', 'G00201S', 1);
              insert into sorting (sortingid, retailorderid, customer_id, warehouse_no) values ('P{id}', '{id}', '{sortingCustomerID}', '{warehouseNo}');
              insert into sortinggoods (sortinggoodsid, sortingid, goods_no, quantity) values ('P{id}1', 'P{id}', 'G002', 1);
              insert into sortingdetail (sortinggoodsid, colorid, long, s1) values ('P{id}1', '01', '', 1);"
              + (set == null ? "" : $"update ks2_retailorder set {set} where retailorderid = '{id}';"));
        }

        /// <summary>
        /// Sorting makes the comparison independent of the order in which the query returns rows.
        /// The string cast throws if a SortingID is DBNull.
        /// </summary>
        private static string[] SortingIDs(DataTable table) =>
            table.Rows.Cast<DataRow>().Select(r => (string)r["SortingID"]).OrderBy(s => s).ToArray();

        /// <summary>
        /// Single throws when the order has no header or more than one, so every lookup also
        /// asserts that the order appears exactly once.
        /// </summary>
        private static DataRow Header(DataTable sorting, string retailOrderID) =>
            sorting.Rows.Cast<DataRow>().Single(r => (string)r["RetailOrderID"] == retailOrderID);

        /// <summary>
        /// A DBNull column interpolates as an empty string, which is why some expected strings in
        /// the tests end in a space.
        /// </summary>
        private static string[] Details(DataTable detail) =>
            detail.Rows.Cast<DataRow>().Select(r => $"{r["SortingID"]} {r["Goods_No"]} {r["Goods_Name"]} {r["Color"]} {r["Size"]} {r["Quantity"]} {r["HelpRemember"]}")
                .OrderBy(s => s).ToArray();

        /// <summary>
        /// This blocks on the task's Result; FindByPageIndex in Page is awaited the same way, while
        /// Find returns its DataSet directly.
        /// </summary>
        private int Count(DataSet condition, string userNo = "admin") => (int)delivery.FindCount(condition, userNo).Result;

        private string[] Page(DataSet condition, int pageIndex, int pageSize, string userNo = "admin") =>
            SortingIDs(delivery.FindByPageIndex(condition, pageIndex, pageSize, userNo).Result.Tables["Sorting"]);

        private string[] Found(DataSet condition, string userNo = "admin", List<string> eorderIds = null) =>
            SortingIDs(delivery.Find(condition, userNo, eorderIds).Tables["Sorting"]);

        [Fact]
        public void FindCountAndFindByPageIndexAgreeOnThePickedOrders()
        {
            // With no day, the bounds here are given by hand: the begin has no time and the end
            // carries one, and together they still take both shared orders.
            DataSet condition = Condition(null, "RetailOrderDateBegin", "2026-12-01", "RetailOrderDateEnd", "2026-12-03 23:59", "OperatorStatusID", "3");

            Assert.Equal(2, Count(condition));
            DataSet page = delivery.FindByPageIndex(condition, 1, 10, "admin").Result;
            DataTable sorting = page.Tables["Sorting"];
            Assert.Equal(new[] { "P700000001", "P700000002" }, SortingIDs(sorting));
            // R0001 is weighed: its Heavy; R0002 is not and its goods have no weight: 1 unit x 1.
            DataRow weighed = Header(sorting, "R0001"), unweighed = Header(sorting, "R0002");
            Assert.Equal(1.5m, weighed["GoodsWeight"]);
            Assert.Equal(1m, unweighed["GoodsWeight"]);
            // The header quantity is the sum of the list's detail quantities, 2 + 1 = 3, as the
            // expected detail lines below show.
            Assert.Equal(3, weighed["Quantity"]);
            // The address is several receiver parts joined with no separator; the last test builds
            // it from state, street and address.
            Assert.Equal("上海上海市浦东新区世纪大道1号", weighed["ReceiverAddress"]);
            Assert.Equal(new object[] { false, "SF001", "顺丰速运", "shop1", "T1001", 0 },
                new[] { weighed["IsExamine"], weighed["ExpressNo"], weighed["LogisticsName"], weighed["SellerNo"], weighed["EOrderID"], weighed["SellerFlag"] });
            Assert.Equal(1, unweighed["SellerFlag"]);
            // The detail is that of one picking list of the page, with the sizes by name.
            var detailBySorting = new Dictionary<string, string[]>
            {
                ["P700000001"] = new[] { "P700000001 G001 T恤 黑色 S 2 tx", "P700000001 G002 长裤 黑色 M 1 ck" },
                ["P700000002"] = new[] { "P700000002 G001 T恤 黑色 L 1 tx" },
            };
            string[] detail = Details(page.Tables["SortingDetail"]);
            // The first field of the first sorted line names the list the page's detail shows; the
            // whole detail must then equal that list's lines, so lines from both lists would fail.
            Assert.Equal(detailBySorting[detail[0].Split(' ')[0]], detail);
        }

        [Fact]
        public void FindReturnsHeadersAndDetailForAKeyword()
        {
            // The keyword is a contained part of R0001's receiver address.
            DataSet condition = Condition(null, "Keyword", "世纪大道");

            Assert.Equal(1, Count(condition));
            DataSet found = delivery.Find(condition, "admin");
            DataRow header = found.Tables["Sorting"].Rows.Cast<DataRow>().Single();
            // The column position is asserted too, so EOrderID must stay the fourth column of the
            // Sorting table.
            Assert.Equal("EOrderID", found.Tables["Sorting"].Columns[3].ColumnName);
            // With operator status 3 the order is not examined (IsExamine false); the last test
            // shows status 4 giving true.
            Assert.Equal(new object[] { "R0001", "T1001", "P700000001", 1.5m, 3, 3, 2, false },
                new[] { header["RetailOrderID"], header["EOrderID"], header["SortingID"], header["GoodsWeight"], header["Quantity"],
                    header["OperatorStatusID"], header["OrderStatusID"], header["IsLock"] });
            Assert.Equal(new[] { "P700000001 G001 T恤 黑色 S 2 tx", "P700000001 G002 长裤 黑色 M 1 ck" }, Details(found.Tables["SortingDetail"]));
        }

        [Fact]
        public void FindWithPlatformOrderIdsMatchesWholeEntriesOfTheOrdersIds()
        {
            // R0005 was merged into R0002, so R0002's platform order ids are "T1002,T2001".
            TestDatabase.Sql("insert into ks2_retailorder (retailorderid, eorderid, kscustomer_id, mergeretailorderid) values ('R0005', 'T2001', 'KS01', 'R0002')");
            // This keyword matches no order, so the rows found below come from the eorderIds list
            // alone.
            DataSet condition = Condition(null, "Keyword", "无此关键字");
            // The EOrderID condition is a contains-match and also reaches the ids that merged
            // orders add.
            Assert.Equal(1, Count(Condition(null, "EOrderID", "T2001")));

            Assert.Equal(new[] { "P700000002" }, Found(condition, eorderIds: new List<string> { "T2001" }));
            Assert.Equal(new[] { "P700000001", "P700000002" }, Found(condition, eorderIds: new List<string> { "T1001", "T2001" }));
            // The list matches whole comma-separated entries only, so a prefix such as T200 finds
            // nothing.
            Assert.Empty(Found(condition, eorderIds: new List<string> { "T200" }));
            // An empty list finds no order rather than every order.
            Assert.Empty(Found(condition, eorderIds: new List<string>()));
        }

        [Fact]
        public void DateRangeStatusAndOtherConditionsNarrowTheSearch()
        {
            // Each shared order sits on its own day with status 3, so one day gives one order.
            Assert.Equal(1, Count(Condition("2026-12-02", "OperatorStatusID", "3")));
            Assert.Equal(0, Count(Condition("2026-12-03", "OperatorStatusID", "0")));
            // A blank condition is not applied; the contains-match conditions find parts of values.
            DataSet firstDays = Condition(null, "RetailOrderDateBegin", "2026-12-01", "RetailOrderDateEnd", "2026-12-03", "OperatorStatusID", " ");
            // The blank status is skipped rather than compared, so both orders of the range count.
            Assert.Equal(2, Count(firstDays));
            Assert.Equal(2, Count(Condition(null, "EOrderID", "T100", "RetailOrderID", "R000", "LogisticsID", "L0")));
            // KSCustomer_ID is a contains-match like EOrderID, but ExpressNo needs the whole
            // number, as the next line shows with a prefix giving 0.
            Assert.Equal(1, Count(Condition("2026-12-01", "ExpressNo", "SF001", "KSCustomer_ID", "KS0")));
            Assert.Equal(0, Count(Condition("2026-12-01", "ExpressNo", "SF00")));
            // SellerFlag 0 takes orders with no flag too; KingshopVersion 2 keeps platforms 0 and 50 only.
            TestDatabase.Sql("update ks2_retailorder set sellerflag = null where retailorderid = 'R0001'");
            // This update to the shared R0001 stays in the database for any later test of the
            // class.
            Assert.Equal(new[] { "P700000001" }, Found(Condition("2026-12-01", "SellerFlag", "0")));
            Assert.Equal(new[] { "P700000002" }, Found(Condition("2026-12-02", "SellerFlag", "1")));
            Assert.Equal(0, Count(Condition("2026-12-01", "KingshopVersion", "2")));
            // KingshopVersion 1 applies no platform filter, so R0001 is found again.
            Assert.Equal(1, Count(Condition("2026-12-01", "KingshopVersion", "1")));
        }

        [Fact]
        public void RightsLimitTheSearchToTheUsersCustomerAndWarehouse()
        {
            const string day = "2026-12-10";
            SeedPickedOrder("R0010", day, "KS02", "C02", "W01");
            SeedPickedOrder("R0011", day, "KS02", "C02", "W02");
            // user1 should see only R0010: customer KS02/C02 in warehouse W01. R0011 is in the
            // other warehouse and R0012 belongs to the other customer.
            SeedPickedOrder("R0012", day, "KS01", "C01", "W01");
            // Sold in shop KS01 (customer C01), picked for C02: Find tests the rights on the picking list only.
            SeedPickedOrder("R0013", day, "KS01", "C02", "W01");
            DataSet condition = Condition(day);

            // FindCount and FindByPageIndex leave out R0013, whose order belongs to KS01, so
            // besides the picking list they also check the order's own shop.
            Assert.Equal(1, Count(condition, "user1"));
            Assert.Equal(new[] { "PR0010" }, Page(condition, 1, 10, "user1"));
            Assert.Equal(new[] { "PR0010", "PR0013" }, Found(condition, "user1"));
            Assert.Equal(4, Count(condition));
            Assert.Equal(4, Found(condition).Length);
            // An unknown user sees nothing, not everything.
            Assert.Equal(0, Count(condition, "nobody"));
        }

        [Fact]
        public void PagesSplitThePickingListsInSortingIDOrder()
        {
            const string day = "2026-12-12";
            // The orders are seeded out of key order, so the pages show that rows are split by
            // SortingID rather than by insertion.
            foreach (string id in new[] { "R0022", "R0020", "R0021" })
            {
                SeedPickedOrder(id, day);
            }
            DataSet condition = Condition(day);

            Assert.Equal(3, Count(condition));
            Assert.Equal(new[] { "PR0020", "PR0021" }, Page(condition, 1, 2));
            DataSet second = delivery.FindByPageIndex(condition, 2, 2, "admin").Result;
            Assert.Equal(new[] { "PR0022" }, SortingIDs(second.Tables["Sorting"]));
            // The detail holds only the lists of the requested page.
            Assert.Equal(new[] { "PR0022 G002 长裤 黑色 S 1 ck" }, Details(second.Tables["SortingDetail"]));
            DataSet third = delivery.FindByPageIndex(condition, 3, 2, "admin").Result;
            // A page past the end returns both tables empty rather than failing.
            Assert.Equal(0, third.Tables["Sorting"].Rows.Count + third.Tables["SortingDetail"].Rows.Count);
            // Page index 0 returns all three rows despite the page size of 2; the fail-reason test
            // below uses it the same way.
            Assert.Equal(3, Page(condition, 0, 2).Length);
        }

        [Fact]
        public void DeliveryFailReasonFollowsTheNewestDeliveryError()
        {
            const string day = "2026-12-14";
            foreach (string id in new[] { "R0030", "R0031", "R0032" })
            {
                SeedPickedOrder(id, day);
            }
            // R0030's failure was mended by a newer attempt; R0031's newest delivery error stands (a print error is another kind).
            TestDatabase.Sql(@"insert into ks2_expressebillprinterrorlog (retailorderid, printtype, errorinfo) values
                ('R0030', 'Delivery', '地址错误'), ('R0031', 'Delivery', '超区'), ('R0030', 'Delivery', ''), ('R0031', 'Print', '缺纸')");

            // This value keeps orders whose newest Delivery entry has empty error text (R0030) or
            // that have no entry (R0032). R0031's older print entry does not change its newest
            // delivery error.
            Assert.Equal(new[] { "PR0030", "PR0032" }, Page(Condition(day, "DeliveryFailReason", "正常订单"), 1, 10));
            // Only R0031's newest delivery error still stands.
            Assert.Equal(1, Count(Condition(day, "DeliveryFailReason", "发货失败")));
            // This value applies no fail-reason filter, so all three orders of the day count.
            Assert.Equal(3, Count(Condition(day, "DeliveryFailReason", "全部")));
            // Text that exists only in a Print entry matches nothing, because only Delivery
            // entries are searched.
            Assert.Equal(0, Count(Condition(day, "DeliveryFailReason", "缺纸")));
            // A value with % wildcards is matched as a pattern against the newest delivery error
            // text, and the header carries that text in ErrorInfo.
            DataTable failed = delivery.FindByPageIndex(Condition(day, "DeliveryFailReason", "%超%"), 0, 10, "admin").Result.Tables["Sorting"];
            Assert.Equal("超区", Header(failed, "R0031")["ErrorInfo"]);
            Assert.Equal(1, failed.Rows.Count);
        }

        [Fact]
        public void FindWithRetailOrderIDsSearchesOnlyThoseOrders()
        {
            // Ids that have no picked order in the results, such as R9999, add nothing and cause
            // no error.
            Assert.Equal(new[] { "P700000002" }, Found(Condition(null, "RetailOrderIDs", "R0002,R0003,R9999")));
            // The id list narrows the search together with the other conditions; here SellerFlag 0
            // keeps R0001.
            Assert.Equal(new[] { "P700000001" }, Found(Condition(null, "RetailOrderIDs", "R0001,R0002", "SellerFlag", "0")));
            // An empty id list is not applied, so the date range alone decides.
            Assert.Equal(2, Found(Condition(null, "RetailOrderIDs", "", "RetailOrderDateBegin", "2026-12-01", "RetailOrderDateEnd", "2026-12-03")).Length);
        }

        [Fact]
        public void KeywordFindsPlatformIndexesAndEncryptedReceivers()
        {
            const string day = "2026-12-16";
            SeedPickedOrder("R0040", day, set: "platformid = 2, receivernamestringindex = 'JDNAME', receivermobilestringindex = 'x-JDM1-y'");
            SeedPickedOrder("R0041", day, set: "platformid = 1, receiverphonestringindex = 'aTBP1b', receivermobilestringindex = 'aTBM2b'");
            SeedPickedOrder("R0042", day, set: "platformid = 44, receivernameencrypt = 'ENC1'");
            SeedPickedOrder("R0043", day, set: "platformid = 29, receivermobilestringindex = 'PDD1'");
            // A plain keyword that matches nothing comes first, so every hit below comes from an
            // index or encrypted condition.
            DataSet Keyword(params string[] more) => Condition(day, new[] { "Keyword", "无此关键字" }.Concat(more).ToArray());

            Assert.Empty(Found(Keyword()));
            // KeywordIndex is compared with the whole receiver name index.
            Assert.Equal(new[] { "PR0040" }, Found(Keyword("KeywordIndex", "JDNAME")));
            // JDCount tells how many numbered KeyWordByPhoneIndexJD entries to read. Entry 1 is a
            // contains-match, since the stored mobile index is x-JDM1-y.
            Assert.Equal(new[] { "PR0040" }, Found(Keyword("KeywordIndex", "-", "JDCount", "1", "KeyWordByPhoneIndexJD1", "JDM1")));
            // Without JDCount the numbered entry is not read, so nothing is found.
            Assert.Empty(Found(Keyword("KeywordIndex", "-", "KeyWordByPhoneIndexJD1", "JDM1")));
            // The phone index value aTBP1b contains TBP1.
            Assert.Equal(new[] { "PR0041" }, Found(Keyword("KeyWordByPhoneIndexTB", "TBP1")));
            // TBCount 1 brings in KeyWordByTextIndexTB1, which here finds the order through its
            // mobile index aTBM2b.
            Assert.Equal(new[] { "PR0041" }, Found(Keyword("KeyWordByTextIndexTB", "-", "TBCount", "1", "KeyWordByTextIndexTB1", "TBM2")));
            Assert.Equal(new[] { "PR0042" }, Found(Keyword("YZKeyword", "ENC1")));
            // The same encrypted value under YunMallKeyword does not reach this platform-44 order.
            Assert.Empty(Found(Keyword("YunMallKeyword", "ENC1")));
            Assert.Equal(new[] { "PR0043" }, Found(Keyword("KeyWordByPhoneIndexPDD", "PDD1")));
            // The XD text condition does not reach the platform-29 order that the PDD phone
            // condition finds.
            Assert.Empty(Found(Keyword("KeyWordByTextIndexXD", "PDD1")));
            // The plain keyword looks in the receiver's street too in Find, not in FindCount.
            TestDatabase.Sql("update ks2_retailorder set receiverstreet = '中心街' where retailorderid = 'R0043'");
            Assert.Equal(new[] { "PR0043" }, Found(Condition(day, "Keyword", "中心")));
            Assert.Equal(0, Count(Condition(day, "Keyword", "中心")));
        }

        [Fact]
        public void HeadersWeighUnweighedOrdersByTheirGoodsAndFlagRefunds()
        {
            const string day = "2026-12-18";
            // Status 4 is what makes this order examined; the state and street set here become the
            // front of its address.
            SeedPickedOrder("R0050", day, set: "operatorstatusid = 4, receiverstate = '上海', receiverstreet = '陆家嘴'");
            // R0051 is marked weighed but has no weight, and it has no receiver address.
            SeedPickedOrder("R0051", day, set: "receiverstate = '上海', receiveraddress = null, isweighed = true, heavy = null");
            // Two more lines of G001 black S x1 (0.3 a unit, counted once) and the G002 line refunding; so 2 x 0.3 + 1 x 1 (no weight).
            TestDatabase.Sql(@"update ks2_retailordergoods set refundstatus = 'WAIT_SELLER_AGREE', problemdesc = '破损', orderlabel = '加急件' where autoid = 'R0050A';
                update ks2_retailordergoods set problemdesc = '污渍' where autoid = 'R0051A';
                insert into ks2_retailordergoods (autoid, retailorderid, goods_no, colorid, long, size, barcode, quantity, problemdesc, prioritydelivery)
                  values ('R0050B', 'R0050', 'G001', '01', '', 'S', 'G00101S', 1, '缺货', true), ('R0050C', 'R0050', 'G001', '01', '', 'S', 'G00101S', 1, null, null);
                insert into sortinggoods (sortinggoodsid, sortingid, goods_no, quantity) values ('PR00502', 'PR0050', 'G001', 2);
                insert into sortingdetail (sortinggoodsid, colorid, long, s1) values ('PR00502', '01', '', 2);
                insert into ks2_expressprintlog values ('R0050', '2026-12-18 10:00'), ('R0050', '2026-12-19 08:30')");

            // Sorted by SortingID, page 1 of size 1 holds PR0050.
            DataSet page = delivery.FindByPageIndex(Condition(day), 1, 1, "admin").Result;
            DataRow header = Header(page.Tables["Sorting"], "R0050");
            // The quantity is 2 + 1 over the two detail rows. IsApplyRefund comes from the
            // refundstatus set on one goods line, and PrintDate is the later of the two print log
            // rows.
            Assert.Equal(new object[] { true, 1.6m, 3, true, "上海陆家嘴和平路5号", new System.DateTime(2026, 12, 19, 8, 30, 0) },
                new[] { header["IsExamine"], header["GoodsWeight"], header["Quantity"], header["IsApplyRefund"], header["ReceiverAddress"], header["PrintDate"] });
            // Without its last part the address keeps the parts it has; a weighed order with no weight weighs 0.
            DataRow other = Header(delivery.FindByPageIndex(Condition(day), 2, 1, "admin").Result.Tables["Sorting"], "R0051");
            // Status 3 gives IsExamine false, matching the shared orders.
            Assert.Equal(new object[] { "上海", 0m, false }, new[] { other["ReceiverAddress"], other["GoodsWeight"], other["IsExamine"] });
            // The G001 detail row stands for both G001 lines of R0050. PriorityDelivery is 1
            // because one line has it set, ProblemDesc comes from the line that has one, and
            // OrderLabel stays DBNull because neither line has a label.
            DataRow line = page.Tables["SortingDetail"].Rows.Cast<DataRow>().Single(r => (string)r["Goods_No"] == "G001");
            Assert.Equal(new object[] { 1, "缺货", System.DBNull.Value }, new[] { line["PriorityDelivery"], line["ProblemDesc"], line["OrderLabel"] });
            // A detail row lists the notes and labels of its own order's lines of its goods only, whichever list of the page it shows.
            var notes = new Dictionary<string, string> { ["PR0050 G001"] = "缺货 ", ["PR0050 G002"] = "破损 加急件", ["PR0051 G002"] = "污渍 " };
            // A page of size 2 holds both lists, so each detail row is checked against the notes
            // of its own order only.
            foreach (DataRow row in delivery.FindByPageIndex(Condition(day), 1, 2, "admin").Result.Tables["SortingDetail"].Rows)
                Assert.Equal(notes[row["SortingID"] + " " + row["Goods_No"]], row["ProblemDesc"] + " " + row["OrderLabel"]);
            // Find computes the same header values as FindByPageIndex for the same order.
            DataRow found = Header(delivery.Find(Condition(day), "admin").Tables["Sorting"], "R0050");
            Assert.Equal(new object[] { true, 1.6m, 3, true }, new[] { found["IsExamine"], found["GoodsWeight"], found["Quantity"], found["IsApplyRefund"] });
        }

        [Fact]
        public void AFailedSearchIsLoggedWithItsSqlAndRethrown()
        {
            // A status that is no number fails in the database, as on SQL Server.
            Assert.ThrowsAny<System.Exception>(() => delivery.FindCount(Condition(null, "OperatorStatusID", "三"), "admin"));
            Assert.ThrowsAny<System.Exception>(() => delivery.Find(Condition(null, "OperatorStatusID", "三"), "admin"));
            // Ordering by autoid gives the entries in the order the two calls were made.
            DataTable log = TestDatabase.Rows("select source, sqltext from errorlog order by autoid");
            // Only sources starting with KS2_ are kept, so other entries in the shared log do not
            // affect the check.
            Assert.Equal(new[] { "KS2_RetailOrderDelivery(FindCount)", "KS2_RetailOrderDelivery(Find)" },
                log.Rows.Cast<DataRow>().Select(r => (string)r["source"]).Where(s => s.StartsWith("KS2_")).ToArray());
            // The stored SQL contains the parameter name, not the value, so the status is passed
            // to the query as a parameter.
            Assert.Contains(log.Rows.Cast<DataRow>(), r => ((string)r["sqltext"]).Contains("A.OperatorStatusID = @OperatorStatusID"));
        }
    }
}
