/*
 * Tests of the smaller calls around shipping, run against the seeded database shared by the class
 * fixture: platform status upload logging, operator and order status updates, weighing, picking
 * data lookup and refund counting. Each test seeds the rows it needs with SQL, calls one method,
 * and reads the tables back. Some tests rename or alter tables and must restore them, because the
 * fixture database is shared within a class.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using Torvoza.Kingshop.NewDal;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The log of status uploads to the platforms.
    /// </summary>
    public class StatusUploadLogTests : IClassFixture<TestDatabase>
    {
        private readonly KS2_RetailOrderDelivery delivery = new KS2_RetailOrderDelivery();

        [Fact]
        public void AnUploadIsLoggedWithItsRequestAndResponse()
        {
            // The return value is the number of rows inserted.
            Assert.Equal(1, delivery.InsertOrderStatusUploadLog("T1001", true, "{\"tid\":\"T1001\"}", "{\"ok\":1}"));
            DataRow row = TestDatabase.Rows("select * from ks2_orderstatusuploadlog where eorderid = 'T1001'").Rows[0];
            Assert.Equal(true, row["issucceed"]);
            Assert.Equal("{\"tid\":\"T1001\"}", row["request"]);
            Assert.Equal("{\"ok\":1}", row["response"]);
        }

        [Fact]
        public void TheFireAndForgetFormWritesTheRowLater()
        {
            delivery.InsertOrderStatusUploadLogAsync("T1002", false, "req", "timeout");
            // Polls for up to 100 × 100 ms, so a write that finishes within about ten seconds is
            // still seen.
            for (int i = 0; i < 100 && Convert.ToInt32(TestDatabase.Scalar("select count(*) from ks2_orderstatusuploadlog where eorderid = 'T1002'")) == 0; i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal(false, TestDatabase.Scalar("select issucceed from ks2_orderstatusuploadlog where eorderid = 'T1002'"));
        }

        [Fact]
        public void AFailedInsertIsLoggedAndCountsNoRow()
        {
            // Hiding the table makes the insert fail. The finally block restores it so later tests
            // on the shared fixture still find it.
            TestDatabase.Sql("alter table ks2_orderstatusuploadlog rename to uploadlog_away");
            try
            {
                Assert.Equal(0, delivery.InsertOrderStatusUploadLog("T1003", true, "req", "resp"));
                // The failure is recorded in errorlog under a source naming the method, rather
                // than thrown.
                Assert.Equal(1L, TestDatabase.Scalar("select count(*) from errorlog where source like '%InsertOrderStatusUploadLog%'"));
            }
            finally
            {
                TestDatabase.Sql("alter table uploadlog_away rename to ks2_orderstatusuploadlog");
            }
        }
    }

    /// <summary>
    /// Order status and weight updates.
    /// </summary>
    public class OrderStatusTests : IClassFixture<TestDatabase>
    {
        private readonly KS2_RetailOrderDelivery delivery = new KS2_RetailOrderDelivery();

        /// <summary>
        /// The order id and column are interpolated directly, so only fixed test values are passed
        /// in.
        /// </summary>
        private static object Order(string retailOrderID, string column) =>
            TestDatabase.Scalar($"select {column} from ks2_retailorder where retailorderid = '{retailOrderID}'");

        [Fact]
        public void ShippingAnOrderOfAProcessOrderClosesTheProcessOrder()
        {
            // R0002 becomes customer C02's order with a process order at status 2; R0001 has no
            // process order.
            TestDatabase.Sql("update ks2_retailorder set customer_id = 'C02' where retailorderid = 'R0002';"
                + "insert into ks2_processorder values ('R0002', null, null, null, 2)");
            delivery.UpdateOperatorStatus("R0002", "admin");
            delivery.UpdateOperatorStatus("R0001", "admin");
            Assert.Equal(5, Order("R0002", "operatorstatusid"));
            Assert.Equal(5, Order("R0001", "operatorstatusid"));
            DataRow process = TestDatabase.Rows("select * from ks2_processorder").Rows[0];
            // Shipping closes the process order at status 3 with the operator and a delivery date,
            // and writes one log row. R0001 adds no log row.
            Assert.Equal(3, process["processstatus"]);
            Assert.Equal("admin", process["operator"]);
            Assert.NotEqual(DBNull.Value, process["deliverydate"]);
            DataTable log = TestDatabase.Rows("select retailorderid, type, customer_id, operator from ks2_processorderlog");
            Assert.Single(log.Rows);
            Assert.Equal(new object[] { "R0002", "发货", "C02", "admin" }, log.Rows[0].ItemArray);
        }

        [Fact]
        public void TheOrderStatusChangesOnlyWhenItDiffers()
        {
            // Only R0003 changes; R0001 keeps its seeded order status 2.
            delivery.UpdataOperatorStatusDiff("R0003", 4);
            Assert.Equal(4, Order("R0003", "orderstatusid"));
            Assert.Equal(2, Order("R0001", "orderstatusid"));
        }

        [Fact]
        public void APlatform11OrderIsFinishedWithItsMergedAndSplitRelatives()
        {
            // J1 has J0 as its split source and J2 merged into it, all on platform 11. J3 is
            // merged into J1 but is on platform 1, and J4 is unrelated.
            TestDatabase.Sql("insert into ks2_retailorder (retailorderid, platformid, orderstatusid, mergeretailorderid, splitretailorderid) values"
                + " ('J1', 11, 2, null, 'J0'), ('J0', 11, 2, null, null), ('J2', 11, 2, 'J1', null), ('J3', 1, 2, 'J1', null), ('J4', 11, 2, null, null)");
            delivery.UpdateOrderStatus("J1");
            // Only J1 and its platform-11 relatives reach status 5.
            Assert.Equal(new[] { 5, 5, 5, 2, 2 }, new[] { "J1", "J0", "J2", "J3", "J4" }.Select(id => (int)Order(id, "orderstatusid")));
        }

        [Fact]
        public void WeighingSetsTheWeightAndMarksTheOrderWeighed()
        {
            // UpdateHeavy reads columns RetailOrderID and Heavy of the first table.
            var ds = new DataSet();
            DataTable table = ds.Tables.Add();
            table.Columns.Add("RetailOrderID");
            table.Columns.Add("Heavy", typeof(decimal));
            table.Rows.Add("R0003", 2.35m);
            delivery.UpdateHeavy(ds);
            Assert.Equal(2.35m, Order("R0003", "heavy"));
            Assert.Equal(true, Order("R0003", "isweighed"));
            Assert.NotEqual(DBNull.Value, Order("R0003", "weighedtime"));
            // Weighing R0003 leaves other orders unweighed.
            Assert.Equal(DBNull.Value, Order("R0002", "weighedtime"));
        }

        [Fact]
        public void ThePickingListsOfAnOrderCarryItsWeightWhenWeighed()
        {
            DataTable weighed = delivery.SelectSortingDataByID("R0001").Tables[0];
            // The columns are picking list, order, shop and weight; R0001 carries 1.5.
            Assert.Equal(new object[] { "P700000001", "R0001", "KS01", 1.5m }, weighed.Rows[0].ItemArray);
            Assert.Equal(1m, Convert.ToDecimal(delivery.SelectSortingDataByID("R0002").Tables[0].Rows[0]["GoodsWeight"]));
            Assert.Empty(delivery.SelectSortingDataByID("R0003").Tables[0].Rows);
        }
    }

    /// <summary>
    /// Refunded or waiting goods lines of an order (GetRefundInfo).
    /// </summary>
    public class RefundInfoTests : IClassFixture<TestDatabase>
    {
        private readonly KS2_RetailOrderDelivery delivery = new KS2_RetailOrderDelivery();

        [Fact]
        public void RefundedAndWaitingLinesInPickingAreCounted()
        {
            TestDatabase.Sql("update ks2_retailordergoods set refundstatus = 'SUCCESS' where autoid = 'A1';"
                + "update ks2_retailordergoods set refundstatus = 'WAIT_SELLER_AGREE' where autoid = 'A2'");
            // R0001's refunded line A1 and waiting line A2 count as 2. An unknown order counts 0
            // rather than failing.
            Assert.Equal(2, delivery.GetRefundInfo("R0001"));
            Assert.Equal(0, delivery.GetRefundInfo("NO-SUCH-ORDER"));
        }

        [Fact]
        public void WaitingLinesDoNotCountWhenTheShopSortsThem()
        {
            TestDatabase.Sql("update ks2_retailorder set kscustomer_id = 'KS02' where retailorderid = 'R0002';"
                + "update ks2_retailordergoods set refundstatus = 'WAIT_SELLER_AGREE' where autoid = 'A3'");
            // R0002's waiting line counts until its shop KS02 turns on KS2_RefundGoodsCanSorting.
            Assert.Equal(1, delivery.GetRefundInfo("R0002"));
            TestDatabase.Sql("insert into ks2_options values ('KS02', 'KS2_RefundGoodsCanSorting', 'TRUE')");
            Assert.Equal(0, delivery.GetRefundInfo("R0002"));
        }

        [Fact]
        public void LinesOutsidePickingCountOnlyForAStoreOrder()
        {
            // R0003 has no picking list, so its refunded line counts only once its customer is
            // C02.
            TestDatabase.Sql("update ks2_retailordergoods set refundstatus = 'SUCCESS' where autoid = 'A4'");
            Assert.Equal(0, delivery.GetRefundInfo("R0003"));
            TestDatabase.Sql("update ks2_retailorder set customer_id = 'C02' where retailorderid = 'R0003'");
            Assert.Equal(1, delivery.GetRefundInfo("R0003"));
        }
    }
}
