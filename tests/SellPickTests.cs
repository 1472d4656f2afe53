/*
 * End-to-end tests for turning an allocation note into a delivery note through the sell-pick call
 * and undoing it through the cancel call. Each test posts the same two-line note through SellPick,
 * then checks the resulting quota, sell, pick, reference and log rows with SQL. Tests that set
 * parameter P1001021 first cover the path where the delivery note is created on its own, with no
 * quota rows.
 */
namespace Backend.Tests
{
    public class SellPickTests : ApiTest
    {
        /// <summary>
        /// Posts one note with two lines. The totals the tests expect come from these lines: 3 plus
        /// 2 gives 5 pieces, and 3 at 90 plus 2 at 80 gives 430.
        /// </summary>
        private static Cloud.Public.Entity.CloudDataEntity SellPick(string retail, string setdepotid = "W01")
        {
            return Call("velretec.sell.add.sellpick", new
            {
                retail, dtype = 3, setdepotid, depotid = "S01", setdate = DateTime.Now.AddMinutes(-1).ToString("yyyy-MM-dd HH:mm:ss"),
                retailSubModel = new[] {
                    new { clothingid = "c1", nums = 3, xprice = 100, sprice = 90, fcalcprice = 90, discount = 0.9 },
                    new { clothingid = "c2", nums = 2, xprice = 80, sprice = 80, fcalcprice = 80, discount = 1.0 } }
            });
        }

        private static string Cancel(string retail) => Call("velretec.sell.cancel.sellpickremove", new { retail }).MessageInfo;

        [Fact]
        public void DeliveryNoteFromReviewedAllocationNote()
        {
            var bill = (string)Data(SellPick("D1"));
            Assert.StartsWith("3002", bill);
            // The quota header carries the 5 pieces and the 430 total from the two lines, with
            // both check flags set to 1.
            Assert.Equal("2|5|430|1|1", Scalar<string>("select (select count(*) from u_quotasub) || '|' || znums || '|' || spsums || '|' || chk_sure || '|' || sure from u_quota"));
            // The sell header repeats the 5 and 430 and is marked bypick, and its linked pick row
            // starts in state 0.
            Assert.Equal("2|5|430|1|0", Scalar<string>("select (select count(*) from u_sellsub) || '|' || znums || '|' || spsums || '|' || bypick || '|' || "
                + "(select states from u_sellpick where sellpickid = s.id) from u_sell s where code = @bill", new { bill }));
            Assert.Equal(1L, Scalar<long>("select count(*) from formref"));
            // A second post with the same retail code is refused once a delivery note exists for
            // it.
            Fails(SellPick("D1"), "D1此单已生成订单!");
        }

        [Fact]
        public void DeliveryNoteAloneWhenP1001021Says()
        {
            Sql("insert into sys_param values ('P1001021', '仅待捡货发货单')");
            Data(SellPick("D1"));
            // With the parameter set, no quota row is written, yet the sell note with its two
            // lines and a single pick row still are.
            Assert.Equal("0|2|5|1|1", Scalar<string>("select (select count(*) from u_quota) || '|' || (select count(*) from u_sellsub) || '|' || znums || '|' || bypick || '|' || "
                + "(select count(*) from u_sellpick) from u_sell"));
        }

        [Fact]
        public void ShopAsShippingLocationIsRefused()
        {
            Fails(SellPick("D1", "S02"), "发货地不能为店铺！");
            Assert.Equal(0L, Scalar<long>("select count(*) from u_order"));
        }

        [Fact]
        public void CancelDeletesNoteAndUnreviewsAllocationNote()
        {
            SellPick("D1");
            Assert.Equal("订单发货取消成功!", Cancel("D1"));
            // Cancelling removes the sell, pick and reference rows, resets both quota flags to 0
            // and writes one log row against the quota.
            Assert.Equal("0|0|0|0|0|1", Scalar<string>("select (select count(*) from u_sell) || '|' || (select count(*) from u_sellpick) || '|' || (select count(*) from formref) || '|' || "
                + "chk_sure || '|' || sure || '|' || (select count(*) from sys_log where form_id = q.id) from u_quota q"));
            // Nothing is left to cancel, so the second call reports failure.
            Assert.StartsWith("订单发货取消失败", Cancel("D1"));
        }

        [Fact]
        public void CancelRefusesShippedOrPickedNote()
        {
            Sql("insert into sys_param values ('P1001021', '仅待捡货发货单')");
            SellPick("D1");
            Sql("update u_sellpick set states = 1");
            Assert.Equal("D1此单已拣货，不能删除!", Cancel("D1"));
            Sql("update u_sell set send_flag = 1");
            // Both flags are now set and the shipped message is returned, so the shipped check
            // wins over the picked one.
            Assert.Equal("D1此单已发货，不能删除!", Cancel("D1"));
            // Neither refusal deletes the note.
            Assert.Equal(1L, Scalar<long>("select count(*) from u_sell"));
        }
    }
}
