/*
 * Exercises the purchase-order API. Indent sends two SKU lines with a setdate one minute in the
 * past. The tests check the bill prefix for each dtype, the stored totals and flags, and the
 * refusals that add no order row.
 */
namespace Backend.Tests
{
    public class IndentTests : ApiTest
    {
        /// <summary>
        /// Line one is 3 × c1 at sprice 90 and xprice 100. Line two is 2 of the given SKU at 80 and
        /// 80.
        /// </summary>
        private static Cloud.Public.Entity.CloudDataEntity Indent(string retail, int dtype, string clothingid = "c2", string depotid = "S01")
        {
            return Call("velretec.retail.add.indent", new
            {
                retail, dtype, setdepotid = "W01", depotid, setdate = DateTime.Now.AddMinutes(-1).ToString("yyyy-MM-dd HH:mm:ss"),
                retailSubModel = new[] {
                    new { clothingid = "c1", nums = 3, xprice = 100, sprice = 90, jprice = 50, discount = 0.9 },
                    new { clothingid, nums = 2, xprice = 80, sprice = 80, jprice = 40, discount = 1.0 } }
            });
        }

        [Fact]
        public void MakesAuditedPurchaseOrderOfTheType()
        {
            var bill = (string)Data(Indent("P1", 0));
            // A bill is the form type's number followed by a six-digit running number, and dtype 0
            // gives IndentCheck, 2001.
            Assert.StartsWith("2001", bill);
            // From the two lines, znums is 3+2=5, spsums is 3·90+2·80=430, and xpsums is
            // 3·100+2·80=460. The order is expected to be reviewed and confirmed at once.
            Assert.Equal("2|2|5|430|460|1|1|m1", Scalar<string>("select (select count(*) from u_indentsub where code = i.id) || '|' || (select count(*) from u_indentstyle where indent_id = i.id) "
                + "|| '|' || znums || '|' || spsums || '|' || xpsums || '|' || chksure || '|' || sure || '|' || merchant_id from u_indent i where code = @bill", new { bill }));
            // dtype 4 gives IndentCZYDDH, 2005.
            Assert.StartsWith("2005", (string)Data(Indent("P2", 4)));
            bill = (string)Data(Indent("P3", 1, "c2", "S03"));
            // From shop S03, the ordering shop (d3, merchant m2) is expected in setdepot_id and
            // the warehouse W01 (w1, m1) in depot_id.
            Assert.Equal("d3|m2|w1|m1", Scalar<string>("select setdepot_id || '|' || setmerchant_id || '|' || depot_id || '|' || merchant_id from u_indent where code = @bill", new { bill }));
        }

        [Fact]
        public void RefusesRepeatBadTypeAndUnknownSku()
        {
            // This first call succeeds, so the repeat of P1 is refused as a duplicate.
            Indent("P1", 0);
            Fails(Indent("P1", 1), "P1此单已生成订单!");
            Fails(Indent("P2", 5), "dtype订单类型无效,请在0-4之间!");
            Fails(Indent("P3", 1, "c9"), "c9:此商品不存在!");
            // Only the first call leaves a u_order row; none of the three refused requests adds
            // one.
            Assert.Equal(1L, Scalar<long>("select count(*) from u_order"));
        }
    }
}
