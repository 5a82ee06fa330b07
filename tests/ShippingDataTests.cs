/*
 * Checks the read-only queries of KS2_RetailOrderDelivery that feed platform uploads, waybills,
 * print areas, JIT shipping and the JD transfer-out upload. The constructor adds a shared set of
 * orders to the seed: a merged order with its two sources, a split pair, a store-shipped order
 * with refunded lines, platform 17 orders and five orders under one platform order. Column and
 * Sorted put every returned list in ordinal order, so assertions do not depend on row order. Many
 * tests call the same method with and without a flag to show how picking, merging and refund
 * status change which lines come back.
 */
using System;
using System.Data;
using System.Linq;
using Torvoza.Kingshop.NewDal;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Shipping data for the sales platforms and carriers. Orders added to the seed: M1 merged
    /// from S1 (platform order T2001) and S2 (T2002); R8 on platform 8; SP split from SO; CU1 shipped by
    /// store C02 (Customer_id set) without picking; V1/V2 on platform 17 (V2 JIT); Y1..Y5 sharing T3001.
    /// </summary>
    public class ShippingDataTests : IClassFixture<TestDatabase>
    {
        /// <summary>
        /// One delivery object per test instance, used only for queries.
        /// </summary>
        private readonly KS2_RetailOrderDelivery delivery = new KS2_RetailOrderDelivery();

        /// <summary>
        /// xUnit runs this before every test. The M1 check keeps the extra orders from being
        /// inserted twice into the database the class fixture shares.
        /// </summary>
        public ShippingDataTests()
        {
            if (Convert.ToInt32(TestDatabase.Scalar("select count(*) from ks2_retailorder where retailorderid = 'M1'")) > 0)
                return;
            // Orders with status 5 (Y2, Y4, Y5, SO) count as shipped. Only M1 and SP get picking
            // rows in ks2_sortingtemp. CU1 instead has a Customer_id and no picking.
            TestDatabase.Sql(@"
insert into ks2_retailorder (retailorderid, eorderid, kscustomer_id, customer_id, warehouse_no, platformid, orderstatusid, operatorstatusid,
  logisticsid, expressno, mergeretailorderid, splitretailorderid, ismerge, issplit, isjitx, warehousecode, mergedsn, receivername, heavy) values
 ('M1', 'T2001', 'KS01', null, 'W01', 1, 2, 3, 'L01', 'SF201', null, null, true, false, false, 'JITW1', 'MS1', '孙八', 2.5),
 ('S1', 'T2001', 'KS01', null, 'W01', 1, 3, 3, 'L01', null, 'M1', null, false, false, false, null, null, '孙八', null),
 ('S2', 'T2002', 'KS01', null, 'W01', 1, 3, 3, 'L01', null, 'M1', null, false, false, false, null, null, '孙八', null),
 ('R8', 'AMZ1', 'KS01', null, 'W01', 8, 2, 3, 'L01', 'AM801', null, null, false, false, false, null, null, '周九', 1),
 ('SO', 'T4001', 'KS01', null, 'W01', 1, 5, 5, 'L01', 'SF401', null, null, false, true, false, null, null, '吴十', null),
 ('SP', 'T4001', 'KS01', null, 'W01', 1, 2, 3, 'L01', 'SF402', null, 'SO', false, true, false, null, null, '吴十', null),
 ('CU1', 'T5001', 'KS02', 'C02', 'W01', 1, 2, 1, 'L01', null, null, null, false, false, false, null, null, '郑一', null),
 ('V1', 'J1', 'KS01', null, 'W01', 17, 2, 3, 'L01', null, null, null, false, false, false, null, null, 'v', null),
 ('V2', 'J2', 'KS01', null, 'W01', 17, 2, 3, 'L01', null, null, null, false, false, true, null, null, 'v', null),
 ('Y1', 'T3001', 'KS01', null, 'W01', 1, 2, 3, 'L01', 'SF301', null, null, false, false, false, null, null, 'y', null),
 ('Y2', 'T3001', 'KS01', null, 'W01', 1, 5, 5, 'L01', 'SF302', null, null, false, false, false, null, null, 'y', null),
 ('Y3', 'T3001', 'KS01', null, 'W01', 1, 2, 3, 'L01', 'SF303', null, null, false, false, false, null, null, 'y', null),
 ('Y4', 'T3001', 'KS01', null, 'W01', 1, 5, 5, 'L01', 'SF304', null, null, false, true, false, null, null, 'y', null),
 ('Y5', 'T3001', 'KS01', null, 'W01', 1, 5, 5, 'L01', ' ', null, null, false, false, false, null, null, 'y', null);
insert into ks2_retailordergoods (autoid, retailorderid, goods_no, colorid, long, size, barcode, quantity, eordergoodsid, refundstatus,
  brandid, brandname, kuanhao, skupropertiesname) values
 ('M1a', 'M1', 'G001', '01', '', 'M', 'G00101M', 1, 'E21', null, null, null, null, '黑M'),
 ('M1b', 'M1', 'G001', '02', '', 'S', 'G00102S', 2, 'E22', null, null, null, null, '白S'),
 ('M1c', 'M1', 'G002', '01', '', 'L', 'G00201L', 1, 'E23', 'SUCCESS', null, null, null, '黑L'),
 ('S1a', 'S1', 'G001', '01', '', 'M', 'G00101M', 1, 'E21', null, null, null, null, null),
 ('S1c', 'S1', 'G002', '01', '', 'L', 'G00201L', 1, 'E23', 'SUCCESS', null, null, null, null),
 ('S2b', 'S2', 'G001', '02', '', 'S', 'G00102S', 2, 'E22', null, null, null, null, null),
 ('R8a', 'R8', 'G001', '01', '', 'S', 'G00101S', 1, 'E81', null, null, null, null, null),
 ('R8b', 'R8', 'G002', '01', '', 'M', 'G00201M', 2, 'E82', null, null, null, null, null),
 ('SOa', 'SO', 'G001', '01', '', 'S', 'G00101S', 1, 'E41', null, 'B1', '品牌一', 'K100', null),
 ('SPa', 'SP', 'G001', '01', '', 'S', 'G00101S', 1, 'E41', null, null, null, null, '黑S'),
 ('CUa', 'CU1', 'G001', '01', '', 'S', 'G00101S', 1, 'E51', null, null, null, null, null),
 ('CUb', 'CU1', 'G001', '01', '', 'M', 'G00101M', 1, 'E52', 'SUCCESS', null, null, null, null),
 ('CUc', 'CU1', 'G001', '01', '', 'L', 'G00101L', 1, 'E53', 'WAIT_SELLER_AGREE', null, null, null, null);
insert into ks2_sortingtemp values ('M1', 'M1a', 'PM1'), ('M1', 'M1b', 'PM1'), ('M1', 'M1c', 'PM1'), ('SP', 'SPa', 'PSP');
insert into sorting (sortingid, retailorderid, customer_id, warehouse_no) values ('PV1', 'V1', 'C01', 'W01'), ('PV2', 'V2', 'C01', 'W01');
insert into ks2_logisticsadd values ('L01', 8, 'AMZSF');
insert into ks2_logisticskdncode values ('SF', 'KDN-SF');
insert into ks2_options values ('KS01', 'KS2_AccessThridPartType', '2');");
        }

        /// <summary>The values of one column, sorted and comma-joined.</summary>
        private static string Column(DataTable table, string column) =>
            string.Join(",", table.Rows.Cast<DataRow>().Select(r => Convert.ToString(r[column])).OrderBy(s => s, StringComparer.Ordinal));

        /// <summary>
        /// Split then sorted ordinally, so a list in any order compares equal. Empty entries are
        /// dropped, and an empty input gives "".
        /// </summary>
        private static string Sorted(string commaList) =>
            string.Join(",", commaList.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).OrderBy(s => s, StringComparer.Ordinal));

        [Fact]
        public void UploadDataOfPlainMergedAndPlatform8Orders()
        {
            // Y2 has shipped (status 5) and is left out
            DataSet api = delivery.CallAPI(TestDatabase.Ids("RetailOrderID", "R0001", "M1", "R8", "R0003", "Y2"));
            // R8 is missing from the heads because platform 8 orders are reported only as lines in
            // table 1.
            Assert.Equal("M1,R0001,R0003", Column(api.Tables[0], "RetailOrderID"));
            DataRow plain = api.Tables[0].Select("RetailOrderID = 'R0001'").Single();
            Assert.Equal(("T1001", "SF", "SF001", 1, "张三", "顺丰速运", "95338"), ((string)plain["EOrderID"], (string)plain["LogisticsID"],
                (string)plain["ExpressNo"], (int)plain["Package"], (string)plain["SendPerson"], (string)plain["LogisticsName"], (string)plain["Phone"]));
            Assert.Equal("E81:1,E82:2", string.Join(",", api.Tables[1].Rows.Cast<DataRow>().Select(r => r["EOrderGoodsID"] + ":" + r["Quantity"]).OrderBy(s => s)));
            // For platform 8 the carrier code comes from ks2_logisticsadd, which maps L01 on
            // platform 8 to AMZSF.
            Assert.Equal("AMZSF", api.Tables[1].Rows[0]["LogisticsID"]);
            // M1 is reported through its two source platform orders, each pointing back to M1.
            Assert.Equal("T2001:M1,T2002:M1", string.Join(",", api.Tables[2].Rows.Cast<DataRow>().Select(r => r["EOrderID"] + ":" + r["MergeRetailOrderID"]).OrderBy(s => s)));

            DataSet data = delivery.GetDeliveryData(TestDatabase.Ids("RetailOrderID", "R0001", "M1", "R8").Tables[0]);
            DataTable orders = data.Tables["KS2_RetailOrder"];
            // As in CallAPI, R8 is left out of the heads and its lines appear in a table of their
            // own.
            Assert.Equal("M1,R0001", Column(orders, "RetailOrderID"));
            // A merged order's platform order ids are joined with commas.
            Assert.Equal("T2001,T2002", orders.Select("RetailOrderID = 'M1'")[0]["EOrderID"]);
            DataRow row = orders.Select("RetailOrderID = 'R0001'")[0];
            // KdnCode comes from ks2_logisticskdncode. AccessThridPartType is KS01's option value
            // '2' as a string.
            Assert.Equal(("T1001", "SF", "KDN-SF", "2", "", false), ((string)row["EOrderID"], (string)row["LogisticsID"], (string)row["KdnCode"],
                (string)row["AccessThridPartType"], (string)row["OnlineArea_ID"], (bool)row["IsManual"]));
            Assert.Equal("E81,E82", Column(data.Tables["KS2_RetailOrder_Amazon"], "EOrderGoodsID"));
        }

        [Fact]
        public void PlatformLineIdsOfAMergedOrderAreThoseOfOnePlatformOrder()
        {
            // With a platform order given, only M1's lines that came from that order's source S1
            // are returned: E21 and E23.
            Assert.Equal("E21,E23", Sorted(delivery.GetEOrderGoodsIDByRetailOrderID("M1", "T2001")));
            // The third and fourth flags as (true, true) drop E23, whose refund status is SUCCESS.
            Assert.Equal("E21", delivery.GetEOrderGoodsIDByRetailOrderID("M1", "T2001", true, true));
            Assert.Equal("E22", delivery.GetEOrderGoodsIDByRetailOrderID("M1", "T2002", false));
            Assert.Equal("E21,E22,E23", Sorted(delivery.GetEOrderGoodsIDByRetailOrderID("M1")));
            // R0001 is not merged, so the platform order argument does not filter its lines.
            Assert.Equal("E1,E2", Sorted(delivery.GetEOrderGoodsIDByRetailOrderID("R0001", "ignored")));
            // A merged order lists its source platform orders.
            Assert.Equal("T2001,T2002", Column(delivery.GetEOrderInfoByRetailOrderID("M1"), "EOrderID"));
        }

        [Fact]
        public void GoodsLinesToReportWithAndWithoutRemovingRefundedOnes()
        {
            // Merged M1 limited to T2001 yields the lines of S1's goods, refunded G00201L
            // included.
            DataTable goods = delivery.GetGoodsByRetailOrderIDAndEOrderID("M1", "T2001").Tables["KS2_WaitDeliveryGoods"];
            Assert.Equal("G00101M,G00201L", Column(goods, "BarCode"));
            // The extra flag removes refunded lines, leaving G00101M only.
            Assert.Equal("G00101M", Column(delivery.GetGoodsByRetailOrderIDAndEOrderID("M1", "T2001", true).Tables[0], "BarCode"));
            // SP, split from SO, takes brand and style number from SO's line with the same E41 and
            // keeps its own SkuPropertiesName.
            DataRow split = delivery.GetGoodsByRetailOrderIDAndEOrderID("SP", "").Tables[0].Rows.Cast<DataRow>().Single();
            Assert.Equal(("B1", "品牌一", "K100", "黑S", "E41"), ((string)split["BrandID"], (string)split["BrandName"], (string)split["Kuanhao"],
                (string)split["SkuPropertiesName"], (string)split["EOrderGoodsID"]));

            Assert.Equal("E21,E23", Column(delivery.GetDeliveryGoodsInfoByRetailOrderID("M1", "T2001", false).Tables["GoodsInfo"], "EOrderGoodsID"));
            Assert.Equal("E21", Column(delivery.GetDeliveryGoodsInfoByRetailOrderID("M1", "T2001", true).Tables[0], "EOrderGoodsID"));
            // Heavy 2.5 and the carrier come from merged M1, and the quantity from its line E22.
            DataTable eorderGoods = delivery.GetEOrderGoodsInfoByRetailOrderID("M1", "T2002", false);
            Assert.Equal(("E22", 2.5m, 2, "L01"), ((string)eorderGoods.Rows[0]["EOrderGoodsID"], (decimal)eorderGoods.Rows[0]["Heavy"],
                (int)eorderGoods.Rows[0]["Quantity"], (string)eorderGoods.Rows[0]["Logisticsid"]));
            Assert.Equal("E21,E23", Column(delivery.GetDeliveryGoodsInfoForOnlineStatus("M1", "T2001").Tables["GoodsInfo"], "EOrderGoodsID"));
            DataTable central = delivery.GetCentralDeliveryGoodsInfoByRetailOrderID("M1", "T2001").Tables["GoodsInfo"];
            Assert.Equal("E21,E23", Column(central, "EOrderGoodsID"));
            Assert.Equal("E21", Column(delivery.GetCentralDeliveryGoodsInfoByRetailOrderID("M1", "T2001", true).Tables[0], "EOrderGoodsID"));
        }

        [Fact]
        public void PrintColumnsPickedByName()
        {
            // Known captions map to select expressions, each with a leading ", ". 货号 comes back as
            // alias 货品. " 数量" with its leading space and "xyz" add nothing.
            string columns = delivery.GetPrintCustomAreaInfo("零售订单号,货号,颜色说明,条形码,卖家昵称, 数量,xyz");
            Assert.StartsWith(", a.RetailOrderID 零售订单号, b.Goods_No 货品, VGC.Color 颜色说明, ", columns);
            // With no known caption the result is the empty string.
            Assert.Equal("", delivery.GetPrintCustomAreaInfo(" 数量,xyz"));
            // The custom columns are appended to the print query, and each comes back under its
            // caption.
            DataTable lines = delivery.GetCentralDeliveryGoodsInfoByRetailOrderID("R0001", "", false, columns).Tables["GoodsInfo"];
            Assert.Equal("G00101S:R0001:G001:黑色:G00101S:shop1,G00201M:R0001:G002:黑色:G00201M:shop1", string.Join(",", lines.Rows.Cast<DataRow>()
                .Select(r => string.Join(":", r["BarCode"], r["零售订单号"], r["货品"], r["颜色说明"], r["条形码"], r["卖家昵称"])).OrderBy(s => s)));
            // 9 fixed columns plus the 5 captions that matched.
            Assert.Equal(9 + 5, lines.Columns.Count);
            Assert.Equal(typeof(bool), lines.Columns["IsGiftGoods"].DataType);
        }

        [Fact]
        public void WaybillDataAndTrackingNumbersOfSiblingOrders()
        {
            // The waybill of merged M1 is one row under the first platform order, with the sender
            // address taken from the warehouse.
            DataRow waybill = delivery.GetDeliveryInfoByRetailOrderID("M1").Rows.Cast<DataRow>().Single();
            Assert.Equal(("T2001", "SF", "SF201", 1, "孙八", "上海市仓库路1号"), ((string)waybill["EOrderID"], (string)waybill["LogisticsID"],
                (string)waybill["ExpressNo"], (int)waybill["Package"], (string)waybill["ReceiverName"], (string)waybill["SendAddress"]));
            // Lines are found by platform order id alone.
            Assert.Equal("G00101S:2:E1,G00201M:1:E2", string.Join(",", delivery.GetBarCodeInfoByEOrderID("T1001").Rows.Cast<DataRow>()
                .Select(r => r["BarCode"] + ":" + r["Quantity"] + ":" + r["EOrderGoodsID"]).OrderBy(s => s)));

            // Y1 shares T3001 with Y2–Y5. Only SF301 and SF302 come back: Y3, Y4 and Y5 are left
            // out, Y5 having a blank express number.
            Assert.Equal("SF301,SF302", Column(delivery.GetDeliveryInfoByOrderID("Y1", "T3001", 1), "ExpressNo"));
            Assert.Equal("SF", delivery.GetDeliveryInfoByOrderID("Y1", "T3001", 1).Rows[0]["LogisticsID"]);
            // With false, Y1's own express number is left out.
            Assert.Equal("SF302", Column(delivery.GetDeliveryInfoByOrderID("Y1", "T3001", 1, false), "ExpressNo"));
            // With an empty platform order and true, only Y3's own number returns.
            Assert.Equal("SF303", Column(delivery.GetDeliveryInfoByOrderID("Y3", "", 1, true), "ExpressNo"));
        }

        [Fact]
        public void NullWhereTheCodeReturnsNull()
        {
            // R8 is on platform 8, and for it the waybill query returns null rather than an empty
            // table.
            Assert.Null(delivery.GetDeliveryInfoByRetailOrderID("R8"));
            Assert.Null(delivery.GetDeliveryInfoByRetailOrderID("NONE"));
            Assert.Null(delivery.GetDeliveryInfoByOrderID("Y1", "T3001", 2));
            Assert.Null(delivery.GetDeliveryInfoByOrderID("Y2", "T9999", 1, false));
            // Renaming the column makes GetDeliveryFeature's query fail, which it reports as null.
            TestDatabase.Sql("alter table warehouse rename column qmstorecode to qmstorecode_x");
            try
            {
                Assert.Null(delivery.GetDeliveryFeature("CU1"));
            }
            finally
            {
                // Renamed back in finally so the other tests sharing the database still find
                // qmstorecode.
                TestDatabase.Sql("alter table warehouse rename column qmstorecode_x to qmstorecode");
            }
        }

        [Fact]
        public void JitDataMergedGoodsVipOrdersAndStoreFeature()
        {
            DataRow jit = delivery.GetJITXDeliveryInfo("M1").Rows.Cast<DataRow>().Single();
            // The JIT data joins the merged source platform orders, and MergedSn comes from M1.
            Assert.Equal(("JITW1", "T2001,T2002", "MS1"), ((string)jit["WarehouseCode"], (string)jit["MergedEOrderID"], (string)jit["MergedSn"]));
            // An unknown order gives an empty table here, not null.
            Assert.Empty(delivery.GetJITXDeliveryInfo("NONE").Rows);
            DataTable merged = delivery.GetJITXDeliveryMergedGoods("M1");
            // Merged goods list the source orders' lines, S1 and S2, each with SendStatus 0.
            Assert.Equal("S1:T2001:G00101M:1:0,S1:T2001:G00201L:1:0,S2:T2002:G00102S:2:0", string.Join(",", merged.Rows.Cast<DataRow>()
                .Select(r => string.Join(":", r["RetailOrderID"], r["EOrderID"], r["BarCode"], r["Quantity"], r["SendStatus"])).OrderBy(s => s)));

            // Of the three picking lists only PV1 returns: V2 is flagged isjitx and P700000001 is
            // not a platform 17 order.
            Assert.Equal("V1:KS01", string.Join(",", delivery.GetVipRetailOrderID(TestDatabase.Ids("SortingID", "PV1", "PV2", "P700000001")).Rows
                .Cast<DataRow>().Select(r => r["RetailOrderID"] + ":" + r["KSCustomer_ID"])));

            // QmStoreCode is read from the warehouse, and ShopID from exchange_storerecord for the
            // pair KS02 and C02.
            TestDatabase.Sql("update warehouse set qmstorecode = 'QM01' where warehouse_no = 'W01'; insert into exchange_storerecord values ('KS02', 'C02', 'SHOP9')");
            DataRow feature = delivery.GetDeliveryFeature("CU1").Tables[0].Rows.Cast<DataRow>().Single();
            Assert.Equal(("QM01", "SHOP9"), ((string)feature["QmStoreCode"], (string)feature["ShopID"]));
            // R0001 has no store record, so ShopID is DBNull.
            Assert.Equal(DBNull.Value, delivery.GetDeliveryFeature("R0001").Tables[0].Rows[0]["ShopID"]);
        }

        [Fact]
        public void RefundLinesOfAStoreShippedOrderFollowTheShopsOption()
        {
            // CU1 has a Customer_id and no picking: E51 plain, E52 refunded (SUCCESS), E53 waiting for the seller (WAIT_SELLER_AGREE)
            Func<string> lineIds = () => delivery.GetEOrderGoodsIDByRetailOrderID("CU1", "", true, false);
            // Each lambda queries again when called, so the calls below see every option change.
            Func<string> goods = () => Column(delivery.GetGoodsByRetailOrderIDAndEOrderID("CU1", "").Tables[0], "EOrderGoodsID");
            Func<string> reported = () => Column(delivery.GetDeliveryGoodsInfoByRetailOrderID("CU1", "", false).Tables[0], "EOrderGoodsID");
            Func<string> eorderGoods = () => Column(delivery.GetEOrderGoodsInfoByRetailOrderID("CU1", "", false), "EOrderGoodsID");
            // With no option set, both refunded E52 and waiting E53 are left out of every list.
            Assert.Equal(new[] { "E51", "E51", "E51", "E51" }, new[] { Sorted(lineIds()), goods(), reported(), eorderGoods() });

            // With KS2_RefundGoodsCanSorting on, waiting E53 comes back, while SUCCESS refunds
            // stay out.
            TestDatabase.Sql("insert into ks2_options values ('KS02', 'KS2_RefundGoodsCanSorting', 'TRUE')");
            Assert.Equal(new[] { "E51,E53", "E51,E53", "E51,E53", "E51,E53" }, new[] { Sorted(lineIds()), goods(), reported(), eorderGoods() });
            // The flags (true, true) drop E53 again.
            Assert.Equal("E51", delivery.GetEOrderGoodsIDByRetailOrderID("CU1", "", true, true));
            // The value '1' is honoured the same way as 'TRUE'.
            TestDatabase.Sql("update ks2_options set data = '1' where kscustomer_id = 'KS02' and key = 'KS2_RefundGoodsCanSorting'");
            Assert.Equal("E51,E53", reported());

            // print and status lines take every line of a store-shipped order; only IsAutoRemoveUnqualified drops refunds
            Assert.Equal("E51,E52,E53", Column(delivery.GetCentralDeliveryGoodsInfoByRetailOrderID("CU1", "").Tables[0], "EOrderGoodsID"));
            // The true flag is IsAutoRemoveUnqualified, leaving only E51.
            Assert.Equal("E51", Column(delivery.GetCentralDeliveryGoodsInfoByRetailOrderID("CU1", "", true).Tables[0], "EOrderGoodsID"));
            Assert.Equal("E51,E52,E53", Column(delivery.GetDeliveryGoodsInfoForOnlineStatus("CU1", "").Tables[0], "EOrderGoodsID"));
        }

        [Fact]
        public void OrdersOutsidePickingReportNoLines()
        {
            // R0003 has no picking list and no Customer_id; only the one-argument GetEOrderGoodsIDByRetailOrderID ignores picking
            Assert.Equal("E4", delivery.GetEOrderGoodsIDByRetailOrderID("R0003"));
            // With a platform order given, the overload returns "" when no line is picked.
            Assert.Equal("", delivery.GetEOrderGoodsIDByRetailOrderID("R0003", "T1003"));
            Assert.Empty(delivery.GetGoodsByRetailOrderIDAndEOrderID("R0003", "T1003").Tables[0].Rows);
            Assert.Empty(delivery.GetDeliveryGoodsInfoByRetailOrderID("R0003", "T1003", false).Tables[0].Rows);
            Assert.Empty(delivery.GetCentralDeliveryGoodsInfoByRetailOrderID("R0003", "T1003").Tables[0].Rows);
            Assert.Empty(delivery.GetDeliveryGoodsInfoForOnlineStatus("R0003", "T1003").Tables[0].Rows);
            Assert.Empty(delivery.GetEOrderGoodsInfoByRetailOrderID("R0003", "T1003", false).Rows);
            // The order is not merged, so it has no source platform orders.
            Assert.Empty(delivery.GetEOrderInfoByRetailOrderID("R0003").Rows);
        }
    }

    /// <summary>JD upload data of a warehouse transfer-out and its JD number.</summary>
    public class JDUploadTests : IClassFixture<TestDatabase>
    {
        /// <summary>
        /// Used for both the upload query and saving the JD number.
        /// </summary>
        private readonly KS2_RetailOrderDelivery delivery = new KS2_RetailOrderDelivery();

        [Fact]
        public void TransferOutIsUploadedAndItsJDNumberSavedOnce()
        {
            // D1 is a posted type 3 transfer. D2 is type 1, and D3 is not posted; neither is
            // returned by the upload query.
            TestDatabase.Sql(@"
insert into delivery (deliveryid, warehouse_no, towarehouse_no, type, posted) values ('D1', 'W01', 'W02', 3, true), ('D2', 'W01', 'W02', 1, true),
  ('D3', 'W01', 'W02', 3, false);
insert into deliverygoods (deliverygoodsid, deliveryid, goods_no, quantity) values ('D101', 'D1', 'G001', 5), ('D102', 'D1', 'G002', 1), ('D201', 'D2', 'G001', 1);
insert into deliverydetail (deliverygoodsid, colorid, long, s1, s2, s3) values ('D101', '01', '', 2, 3, null), ('D102', '01', '', null, null, 1),
  ('D201', '01', '', 1, null, null);
insert into ks2_jdwarehouse values ('JDW2', 'W02');
insert into ks2_jdgoods values ('JG1', 'G001', '01', '', 'S'), ('JG1', 'G001', '01', '', 'M');");
            // Warehouse W02 is mapped to JDW2 through ks2_jdwarehouse, and department and supplier
            // come back empty.
            DataSet upload = delivery.GetDeliveryForJDUpload("D1");
            DataRow head = upload.Tables["Delivery"].Rows.Cast<DataRow>().Single();
            Assert.Equal(("D1", "JDW2", "", ""), ((string)head["spPoOrderNo"], (string)head["whNo"], (string)head["deptNo"], (string)head["supplierNo"]));
            // G001 colour 01 sums its sizes, 2 + 3 = 5, under JG1. G002 has no ks2_jdgoods row, so
            // it appears with an empty goodsNo and 1.
            Assert.Equal(":1:1,JG1:5:1", string.Join(",", upload.Tables["DeliveryDetail"].Rows.Cast<DataRow>()
                .Select(r => r["goodsNo"] + ":" + r["numApplication"] + ":" + r["goodsStatus"]).OrderBy(s => s, StringComparer.Ordinal)));
            Assert.Equal(typeof(int), upload.Tables["DeliveryDetail"].Columns["numApplication"].DataType);
            Assert.Empty(delivery.GetDeliveryForJDUpload("D2").Tables["Delivery"].Rows);
            Assert.Empty(delivery.GetDeliveryForJDUpload("D3").Tables["Delivery"].Rows);

            // Returns the number of rows saved, 1 for D1.
            Assert.Equal(1, delivery.SaveJDDeliveryNo("D1", "JD0001"));
            Assert.Equal("JD0001", TestDatabase.Scalar("select jddeliveryno from delivery where deliveryid = 'D1'"));
            // Once D1 has a JD number it no longer comes back for upload.
            Assert.Empty(delivery.GetDeliveryForJDUpload("D1").Tables["Delivery"].Rows);
            // A second save throws and leaves the first number in place.
            Assert.Throws<Exception>(() => delivery.SaveJDDeliveryNo("D1", "JD0002"));
            Assert.Equal("JD0001", TestDatabase.Scalar("select jddeliveryno from delivery where deliveryid = 'D1'"));
            // Saving for an unknown delivery also throws.
            Assert.Throws<Exception>(() => delivery.SaveJDDeliveryNo("NONE", "JD0003"));
        }
    }
}
