/*
 * Exercises the retail sale API for a member with stored value. The constructor adds member V001
 * and tops it up with 100 stored and 20 gift value. Sales ship from S01 itself, from S02 of the
 * same merchant, or from S03 of another merchant. The tests check the documents made in each case
 * and how the P1001022 parameter and NoRetailCheck change them.
 */
namespace Backend.Tests
{
    public class RetailTests : ApiTest
    {
        public RetailTests()
        {
            AddVip("V001", "13800000001");
            // Every test starts from a balance of 100 and waysums of 20.
            Call("velretec.vipbalance.add.balance", new { vipcode = "V001", depotid = "S01", balance = 100, waysums = 20, orderid = "R0" });
        }

        /// <summary>
        /// The lines total 2×80 + 1×90 = 250, matching s_sums, fcalcsums and the employee's amount.
        /// Sale passes the phone number as vipcode, so the member is expected to be found by it.
        /// </summary>
        private static Cloud.Public.Entity.CloudDataEntity Sale(string retail, string setdepotid, object[] payments, string noRetailCheck = null)
        {
            return Call("velretec.retail.add.retail", new
            {
                retail, depotid = "S01", setdepotid, setdate = DateTime.Now.AddMinutes(-1).ToString("yyyy-MM-dd HH:mm:ss"), s_sums = 250, fcalcsums = 250,
                vip_sign = "1", vipcode = "13800000001", NoRetailCheck = noRetailCheck,
                retailSubModel = new object[] {
                    new { clothingid = "c1", nums = 2, xprice = 100, sprice = 100, fcalcprice = 80, discount = 0.8 },
                    new { clothingid = "c2", nums = 1, xprice = 90, sprice = 90, fcalcprice = 90, discount = 1 } },
                retailSkfsModel = payments,
                retailEmployeeModel = new[] { new { employeeid = "E01", amount = 250 } }
            });
        }

        /// <summary>
        /// The payments sum to 180 + 60 + 10 + 0 = 250. The zero cash line is expected to be
        /// dropped, which leaves 3 payment rows.
        /// </summary>
        private static readonly object[] Paid = { new { skfs = "现金", sums = 180 }, new { skfs = "储值支付", sums = 60 }, new { skfs = "储值抵扣", sums = 10 }, new { skfs = "现金", sums = 0 } };

        private static long Count(string table) => Scalar<long>("select count(*) from " + table);

        [Fact]
        public void SameShopSaleWithStoredValue()
        {
            var bill = (string)Data(Sale("A1", "S01", Paid));
            // znums is 2+1=3, and spsums uses sprice: 2·100 + 90 = 290.
            Assert.Equal("2|3|290|2", Scalar<string>("select (select count(*) from u_retailsub) || '|' || znums || '|' || spsums || '|' || lock_state from u_retail where code = @bill", new { bill }));
            Assert.Equal(3L, Count("u_retailskfs"));
            // The stored value drops from 100 by 60 to 40, and the gift value from 20 by 10 to 10.
            Assert.Equal("40|10", Scalar<string>("select balance || '|' || waysums from vipuser"));
            Assert.Equal(bill, (string)Data(Call("velretec.vipretail.page.get", new { vipcode = "V001", PageIndex = 1 }))[0]["code"]);
            Fails(Sale("A1", "S01", Paid), "A1此单已生成订单!");
        }

        [Fact]
        public void StoredValueChecks()
        {
            // 101 exceeds the stored balance of 100, and 21 below exceeds the gift balance of 20.
            Fails(Sale("A1", "S01", new object[] { new { skfs = "储值支付", sums = 101 } }), "使用储值不能大于储值余额");
            Fails(Sale("A2", "S01", new object[] { new { skfs = "储值抵扣", sums = 21 } }), "使用赠送不能大于赠送余额");
            Assert.Equal(0L, Count("u_order"));
            // The refused sales leave no order and the member's balances untouched.
            Assert.Equal("100|20", Scalar<string>("select balance || '|' || waysums from vipuser"));
        }

        [Fact]
        public void RefusesUnknownRecordsAndMissingMember()
        {
            Fails(Sale("A1", "S99", Paid), "订单发货店铺不存在,请核查!");
            Fails(Sale("A1", "S01", new object[] { new { skfs = "支票", sums = 1 } }), "支票:此收款方式不存在!");
            // The sub-models are sent as JSON text, and vip_sign 1 without a vipcode is refused
            // before any line is read.
            Fails(Call("velretec.retail.add.retail", new { retail = "A1", depotid = "S01", setdepotid = "S01", setdate = "2026-01-01", s_sums = 0, fcalcsums = 0,
                vip_sign = "1", retailSubModel = "[]", retailSkfsModel = "[]", retailEmployeeModel = "[]" }), "需要传vipcode");
        }

        [Fact]
        public void TransferInOneMerchantWithNotice()
        {
            // S02 shares merchant m1 with S01, so a transfer is expected, and the message names
            // the move's bill.
            var result = Sale("A1", "S02", Paid);
            Assert.Contains("调拨单:" + Scalar<string>("select code from u_move"), result.MessageInfo);
            // The transfer plan carries the sale's 2 lines and 3 pieces and is reviewed and
            // confirmed.
            Assert.Equal("2|3|1|1", Scalar<string>("select (select count(*) from u_moveplansub) || '|' || znums || '|' || chk_sure || '|' || sure from u_moveplan"));
            Assert.Equal("2|3", Scalar<string>("select (select count(*) from u_movesub) || '|' || znums from u_move"));
            // The move points to its plan through order_id and shares its business date, also as
            // run_date.
            Assert.Equal(1L, Scalar<long>("select count(*) from u_move m join u_moveplan p on p.id = m.order_id where m.date_biz = p.date_biz and m.run_date = p.date_biz"));
            Assert.Equal(1L, Count("u_retail"));
        }

        [Fact]
        public void TransferAloneWhenP1001022Says()
        {
            Sql("insert into sys_param values ('P1001022', '仅调拨单')");
            Data(Sale("A1", "S02", Paid));
            // With this parameter set, no plan is made and the move itself is flagged as received.
            Assert.Equal(0L, Count("u_moveplan"));
            Assert.Equal("2|3|1", Scalar<string>("select (select count(*) from u_movesub) || '|' || znums || '|' || get_sure from u_move"));
        }

        [Fact]
        public void CrossMerchantTransferWithAndWithoutNotice()
        {
            Assert.Contains("跨区调拨单:", Sale("A1", "S03", Paid).MessageInfo);
            // S03 belongs to m2, so a u_msell with the 2 lines is made alongside one plan.
            Assert.Equal("1|1|2", Scalar<string>("select (select count(*) from u_moveplan) || '|' || count(*) || '|' || (select count(*) from u_msellsub) from u_msell"));
            Assert.Equal(1L, Scalar<long>("select count(*) from u_msell m join u_moveplan p on p.id = m.order_id where m.date_biz = p.date_biz and m.run_date = p.date_biz"));
            Sql("insert into sys_param values ('P1001022', '仅调拨单')");
            Data(Sale("A2", "S03", new object[] { new { skfs = "现金", sums = 250 } }));
            // The second sale adds a second u_msell but no plan. Its lines bring u_msellsub to 4,
            // and both notes hold 3 pieces.
            Assert.Equal("1|2|4|3", Scalar<string>("select (select count(*) from u_moveplan) || '|' || count(*) || '|' || (select count(*) from u_msellsub) || '|' || max(znums) from u_msell"));
        }

        [Fact]
        public void NoRetailCheckKeepsTransferOnly()
        {
            // With NoRetailCheck, the returned bill is expected to be the move's code. No retail
            // row is written and no stored value is taken.
            var bill = (string)Data(Sale("A1", "S02", Paid, "1"));
            Assert.Equal(bill, Scalar<string>("select code from u_move"));
            Assert.Equal(0L, Count("u_retail"));
            Assert.Equal("100|20", Scalar<string>("select balance || '|' || waysums from vipuser"));
            // The same flag on a sale shipped from the selling shop itself is refused, and the
            // refusal adds no order row.
            Fails(Sale("A2", "S01", Paid, "1"), "请确认此单是否只生成调拨或跨区调拨单!");
            Assert.Equal(1L, Count("u_order"));
        }
    }
}
