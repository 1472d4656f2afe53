/*
 * Tests for issuing member vouchers, reading their state, redeeming them and paging a member's
 * vouchers by state. Every test starts from one voucher type and one member, set up in the
 * constructor. Redeeming a voucher moves it from state 0 to state 1, and the page call filters on
 * that state.
 */
namespace Backend.Tests
{
    public class TicketTests : ApiTest
    {
        /// <summary>
        /// xUnit builds a fresh instance for every test, so this setup runs before each one.
        /// </summary>
        public TicketTests()
        {
            // The type name stored here is the one that appears in the missing-type message
            // checked later.
            Sql("insert into vip_ticktype values ('tt1', '现金券', '')");
            AddVip("V001", "13800000001");
        }

        /// <summary>
        /// Issues a voucher worth 20 that starts today and ends at the given time.
        /// </summary>
        private static Cloud.Public.Entity.CloudDataEntity Issue(string vipcode, string ticket_code, DateTime enddate)
        {
            return Call("velretec.ticket.add.vipticket", new { vipcode, ticket_code, begdate = DateTime.Now.ToString("yyyy-MM-dd"), enddate = enddate.ToString("yyyy-MM-dd HH:mm:ss"), ticket_value = 20 });
        }

        [Fact]
        public void IssuesUnderOneMasterBill()
        {
            Assert.Equal("T1", (string)Data(Issue("V001", "T1", DateTime.Now.AddDays(30)))["ticket_code"]);
            // The member can be named by mobile number as well as by card code.
            Assert.True(Issue("13800000001", "T2", DateTime.Now.AddDays(30)).Success);
            Assert.Equal(1L, Scalar<long>("select count(*) from vip_ticket"));
            // Both vouchers share one master row, because every sub row points to the same
            // ticket_id.
            Assert.Equal(1L, Scalar<long>("select count(distinct ticket_id) from vip_ticket_sub"));
        }

        [Fact]
        public void RefusesDuplicateCodePastEndDateAndNoType()
        {
            Issue("V001", "T1", DateTime.Now.AddDays(30));
            Fails(Issue("V001", "T1", DateTime.Now.AddDays(30)), "此券已存在,请核查!");
            // An end time already past is refused.
            Fails(Issue("V001", "T2", DateTime.Now.AddMinutes(-1)), "enddate券结束日期不能小于当前时间!");
            Sql("delete from vip_ticktype");
            // With the type table emptied, issuing fails on the missing type.
            Fails(Issue("V001", "T3", DateTime.Now.AddDays(30)), "现金券类型档案不存在,请核查!");
        }

        [Fact]
        public void ReadsStateOfAnyVoucher()
        {
            Issue("V001", "T1", DateTime.Now.AddDays(30));
            Assert.Equal(0, (int)Data(Call("velretec.ticket.get.state", new { ticket_code = "T1" }))["state"]);
            Fails(Call("velretec.ticket.get.state", new { ticket_code = "T9" }), "未找到指定券号!");
        }

        [Fact]
        public void RedeemsOnce()
        {
            Issue("V001", "T1", DateTime.Now.AddDays(30));
            // An unknown shop code is refused before the voucher is touched.
            Fails(Call("velretec.ticket.edit.take", new { ticket_code = "T1", depotid = "S99", use_date = "2026-12-01" }), "店铺档案不存在,请核查!");
            Assert.True(Call("velretec.ticket.edit.take", new { ticket_code = "T1", depotid = "S02", use_date = "2026-12-01" }).Success);
            // After redeeming, the sub row holds state 1 and the shop's id d2, not the code S02.
            Assert.Equal("1|d2", Scalar<string>("select state || '|' || use_depotid from vip_ticket_sub"));
            // A redeemed voucher cannot be taken again.
            Fails(Call("velretec.ticket.edit.take", new { ticket_code = "T1", depotid = "S02", use_date = "2026-12-01" }), "此券不存在或已使用,请核查!");
        }

        [Fact]
        public void PagesMembersVouchersByState()
        {
            Issue("V001", "T1", DateTime.Now.AddDays(30));
            Issue("V001", "T2", DateTime.Now.AddDays(30));
            Call("velretec.ticket.edit.take", new { ticket_code = "T2", depotid = "S01", use_date = "2026-12-01" });
            Assert.Equal(2, Call("velretec.vipdiscticket.page.get", new { vipcode = "V001", PageIndex = 1 }).RecordCount);
            Assert.Equal("T2", (string)Data(Call("velretec.vipdiscticket.page.get", new { vipcode = "13800000001", PageIndex = 1, tickState = 1 }))[0]["ticket_code"]);
            // A state value of 3 is rejected as out of range.
            Fails(Call("velretec.vipdiscticket.page.get", new { vipcode = "V001", PageIndex = 1, tickState = 3 }), "券状态tickState范围无效");
        }
    }
}
