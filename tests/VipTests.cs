/*
 * Tests for member registration, lookup, profile and card-type edits, points adjustments and
 * stored-value top-ups. Members are added through AddVip and found again by card code or mobile
 * number, and both keys resolve to the same record. Points and balance calls update running totals
 * on vipuser and also write posting rows that the page calls list.
 */
namespace Backend.Tests
{
    public class VipTests : ApiTest
    {
        [Fact]
        public void ListsCardTypes()
        {
            // The card-type list returns two rows.
            Assert.Equal(2, Call("velretec.vip.item.cardtype", new { }).RecordCount);
        }

        [Fact]
        public void RegistersMemberWithCard()
        {
            var vip = Data(AddVip("V001", "13800000001"));
            // The new member is stored with shop id d1.
            Assert.Equal("d1", (string)vip["depotid"]);
            // The card id on the member is the id of the vipcard row with this member id and card
            // code V001.
            Assert.Equal((string)vip["cust_vipcardid"], Scalar<string>("select id from vipcard where vipid = @id and p1010 = 'V001'", new { id = (string)vip["id"] }));
        }

        [Fact]
        public void RegistrationRefusesTakenMobileCardAndUnknownReferrer()
        {
            AddVip("V001", "13800000001");
            Fails(AddVip("V002", "13800000001"), "此会员手机号码已经存在！");
            // A card code already in use is refused, even with a new mobile number.
            Fails(AddVip("V001", "13800000002"), "此会员VIP卡档案已经存在！");
            Fails(AddVip("V002", "13800000002", "V999"), "推荐人手机号码或VIP卡号不存在,请核查!");
            // None of the three refused registrations adds a member.
            Assert.Equal(1L, Scalar<long>("select count(*) from vipuser"));
            // A referrer can be named by mobile number.
            Assert.True(AddVip("V002", "13800000002", "13800000001").Success);
        }

        [Fact]
        public void FindsTheSameMemberByCardOrMobile()
        {
            AddVip("V001", "13800000001");
            AddVip("V002", "13800000002");
            Assert.Equal((string)Data(Call("velretec.vip.get.vipsingle", new { vipcode = "V002" }))["id"],
                (string)Data(Call("velretec.vip.get.vipsingle", new { vipcode = "13800000002" }))["id"]);
            Assert.Equal(2, Call("velretec.vip.page.get", new { PageIndex = 1 }).RecordCount);
        }

        [Fact]
        public void EditsProfileAndCardType()
        {
            AddVip("V001", "13800000001");
            // An empty mobile number is accepted, and shop code S02 is stored as id d2.
            Assert.True(Call("velretec.vip.edit.vipedit", new { vipname = "新名", vipcode = "V001", mobtel = "", depotid = "S02" }).Success);
            Assert.True(Call("velretec.vip.edit.vipcardtype", new { vipcode = "V001", viptypeid = "t2" }).Success);
            var vip = Data(Call("velretec.vip.get.vipsingle", new { vipcode = "V001" }));
            Assert.Equal(new[] { "新名", "d2", "t2" }, new[] { (string)vip["cust_name"], (string)vip["depotid"], (string)vip["cardtypeid"] });
            // After both edits, these four vipcard columns hold the values asserted here.
            Assert.Equal("e|f|g|h", Scalar<string>("select p1001 || '|' || p1002 || '|' || p1005 || '|' || p1006 from vipcard"));
        }

        [Fact]
        public void PointsAdjustmentsAddUpAndArePosted()
        {
            AddVip("V001", "13800000001");
            var form = Data(Call("velretec.vipcentum.edit.centum", new { vipcode = "V001", centum = 50 }));
            // The points form id starts with 1002.
            Assert.StartsWith("1002", (string)form["jfid"]);
            Call("velretec.vipcentum.edit.centum", new { vipcode = "13800000001", centum = -20 });
            // The running balance is the sum of the adjustments: 50 minus 20 gives 30.
            Assert.Equal(30L, Scalar<long>("select cur_balancecentum from vipuser"));
            // Each adjustment leaves one posting row, so there are 2.
            Assert.Equal(2, Call("velretec.vipcentum.page.get", new { vipcode = "V001", PageIndex = 1 }).RecordCount);
        }

        [Fact]
        public void PostingsFilterByDate()
        {
            AddVip("V001", "13800000001");
            Call("velretec.vipcentum.edit.centum", new { vipcode = "V001", centum = 5 });
            // Backdates the first posting so that the two postings fall into different date
            // ranges.
            Sql("update jfchange set date = '2026-01-15 10:00:00'");
            Call("velretec.vipcentum.edit.centum", new { vipcode = "V001", centum = 7 });
            var today = DateTime.Now.ToString("yyyy-MM-dd");
            Assert.Equal(1, Call("velretec.vipcentum.page.get", new { vipcode = "V001", PageIndex = 1, begin_date = "2026-01-01", end_date = "2026-01-15" }).RecordCount);
            // Filtering on today returns only the second posting, worth 7.
            Assert.Equal(7, (int)Data(Call("velretec.vipcentum.page.get", new { vipcode = "V001", PageIndex = 1, begin_date = today, end_date = today }))[0]["centum"]);
        }

        [Fact]
        public void TopUpsAddToStoredAndGiftValue()
        {
            AddVip("V001", "13800000001");
            var record = Data(Call("velretec.vipbalance.add.balance", new { vipcode = "V001", depotid = "S01", balance = 100, waysums = 10, orderid = "R1" }));
            // The top-up record comes back with isstate 2 and the 100 stored.
            Assert.Equal(new[] { 2, 100 }, new[] { (int)record["isstate"], (int)record["balance"] });
            Call("velretec.vipbalance.add.balance", new { vipcode = "V001", depotid = "S01", balance = 50.5, waysums = 5, orderid = "R2" });
            // Top-ups add up on vipuser: 100 plus 50.5 gives 150.5 stored, and 10 plus 5 gives 15
            // gift value.
            Assert.Equal("150.5|15", Scalar<string>("select balance || '|' || waysums from vipuser"));
            Assert.Equal(2, Call("velretec.vipbalance.page.get", new { vipcode = "V001", PageIndex = 1 }).RecordCount);
        }
    }
}
