-- The small, consistent data set every test starts from (PostgreSQL). Tests add only what their case needs.
insert into options values ('Zone', '700'), ('KS_AutoRandomDeliveryID', '0'), ('KS_AutoRandomCheckID', '0'), ('KS2_SystemVersion', ''),
  ('KS_ProcessWareBalance', '0'), ('KS_Version', '2.0'), ('KS_DeliverSingleIndependentIntegral', '0'), ('VipUpCalcAmountType', '0');
insert into sizeclass values ('SC', 'S1', 'S'), ('SC', 'S2', 'M'), ('SC', 'S3', 'L');
insert into dictcolor values ('01', '黑色'), ('02', '白色');
insert into goods (goods_no, goods_name, helpremember, size_class, unitprice) values ('G001', 'T恤', 'tx', 'SC', 100), ('G002', '长裤', 'ck', 'SC', 200);
insert into goodscolor values ('G001', '01'), ('G001', '02'), ('G002', '01');
insert into barcode values ('G00101S', 'G001', '01', '', 'S'), ('G00101M', 'G001', '01', '', 'M'), ('G00101L', 'G001', '01', '', 'L'),
  ('G00102S', 'G001', '02', '', 'S'), ('G00102M', 'G001', '02', '', 'M'), ('G00102L', 'G001', '02', '', 'L'),
  ('G00201S', 'G002', '01', '', 'S'), ('G00201M', 'G002', '01', '', 'M'), ('G00201L', 'G002', '01', '', 'L');
insert into ks2_goodsheavy values ('G00101S', 0.3), ('G00201M', 0.8);
-- C00 the company, C01 its own shop, C02 a franchise shop; W01 forbids negative stock, W02 allows it
insert into customer values ('C00', '自营', 1, false, null), ('C01', '自营', 1, false, 'C00'), ('C02', '加盟', 0.6, false, 'C00');
insert into warehouse values ('W01', false, null, 'C00'), ('W02', true, null, 'C00');
insert into ks2_customer values ('KS01', 'C01', 'shop1', 'u1', '张三', '021-1000', '13900000000', '上海市仓库路1号'),
  ('KS02', 'C02', 'shop2', 'u2', '李四', '021-2000', '13900000001', '上海市仓库路2号');
insert into ks2_options values ('KS01', 'KS2_DeliverySendSms', 'TRUE'), ('KS01', 'KS2_DeliverySmsContent', '[收货人姓名]您好，订单[线上订单号]已发货');
insert into ks2_logistics values ('L01', '顺丰速运', '95338', 'SF');
insert into ks2_logisticsadd values ('L01', 1, 'SF'), ('L01', 2, 'SFJD');
insert into usercustomerright values ('admin', '全部'), ('user1', 'C02');
insert into userwarehouseright values ('admin', '全部'), ('user1', 'W01');
-- warehouse stock: 10 of every size of G001/01 and G002/01 in W01
insert into stock (stockcode, warehouse_no, goods_no, quantity) values ('IN001', 'W01', 'G001', 30), ('IN002', 'W01', 'G002', 30);
insert into stockdetail (stockcode, colorid, long, s1, s2, s3) values ('IN001', '01', '', 10, 10, 10), ('IN002', '01', '', 10, 10, 10);
-- R0001 (2 lines) and R0002 (1 line) are picked (operator status 3) on P700000001 and P700000002; R0003 is new
insert into ks2_retailorder (retailorderid, eorderid, retailorderdate, kscustomer_id, warehouse_no, platformid, saletypeid, orderstatusid,
  operatorstatusid, logisticsid, expressno, package, receivername, receiverstate, receivercity, receiverdistrict, receiveraddress, receivermobile,
  buyerno, sellerflag, heavy, isweighed, islock, ismerge, issplit, isjitx) values
  ('R0001', 'T1001', '2026-12-01 10:00', 'KS01', 'W01', 1, 0, 2, 3, 'L01', 'SF001', 1, '王五', '上海', '上海市', '浦东新区', '世纪大道1号', '13800000001',
   'buyer1', 0, 1.5, true, false, false, false, false),
  ('R0002', 'T1002', '2026-12-02 11:00', 'KS01', 'W01', 1, 0, 2, 3, 'L01', 'SF002', 1, '赵六', '浙江', '杭州市', '西湖区', '文三路2号', '13800000002',
   'buyer2', 1, null, false, false, false, false, false),
  ('R0003', 'T1003', '2026-12-03 12:00', 'KS02', 'W01', 1, 0, 2, 0, 'L01', null, 1, '钱七', '江苏', '南京市', '鼓楼区', '中山路3号', '13800000003',
   'buyer3', 0, null, false, false, false, false, false);
insert into ks2_retailordergoods (autoid, retailorderid, goods_no, colorid, long, size, barcode, quantity, discount, totalfee, discountprice, eordergoodsid) values
  ('A1', 'R0001', 'G001', '01', '', 'S', 'G00101S', 2, 1, 200, 100, 'E1'),
  ('A2', 'R0001', 'G002', '01', '', 'M', 'G00201M', 1, 1, 200, 200, 'E2'),
  ('A3', 'R0002', 'G001', '01', '', 'L', 'G00101L', 1, 0.9, 90, 90, 'E3'),
  ('A4', 'R0003', 'G002', '01', '', 'S', 'G00201S', 3, 1, 600, 200, 'E4');
insert into sorting values ('P700000001', 'R0001', 'C01', 'W01', 'R0001', '买断', false, false, ''),
  ('P700000002', 'R0002', 'C01', 'W01', 'R0002', '买断', false, false, '');
insert into sortinggoods values ('P70000000100001', 'P700000001', 'G001', 100, 2, 1), ('P70000000100002', 'P700000001', 'G002', 200, 1, 1),
  ('P70000000200001', 'P700000002', 'G001', 100, 1, 0.9);
insert into sortingdetail (sortinggoodsid, colorid, long, s1, s2, s3) values ('P70000000100001', '01', '', 2, null, null),
  ('P70000000100002', '01', '', null, 1, null), ('P70000000200001', '01', '', null, null, 1);
insert into ks2_sortingtemp values ('R0001', 'A1', 'P700000001'), ('R0001', 'A2', 'P700000001'), ('R0002', 'A3', 'P700000002');
