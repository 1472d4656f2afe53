/*
 * Tests for stock reads by style, by SKU, by filtered page and by allocatable quantity, run
 * against the stock rows in the test database.
 */
namespace Backend.Tests
{
    public class StockTests : ApiTest
    {
        [Fact]
        public void StyleStockPerShop()
        {
            var rows = Data(Call("velretec.stock.item.getstyle", new { styleid = "st1" }));
            // Rows come back one per shop, ordered S01 then S02.
            Assert.Equal(new[] { "S01", "S02" }, rows.Select(r => (string)r["depotid"]));
            Assert.Equal(10, (int)rows[0]["nums"]);
        }

        [Fact]
        public void SkuStockGivesEachNamedSku()
        {
            // The two SKU codes are passed as one comma-separated string and yield three records.
            Assert.Equal(3, Call("velretec.stock.item.getsku", new { sku = "SKU1,SKU2" }).RecordCount);
        }

        [Fact]
        public void PageFiltersByShopStyleAndSku()
        {
            // Each added filter narrows the count: no filter gives 3, the shop gives 2, and shop,
            // style and SKU together give 1.
            Assert.Equal(3, Call("velretec.stock.page.get", new { PageIndex = 1 }).RecordCount);
            Assert.Equal(2, Call("velretec.stock.page.get", new { PageIndex = 1, depotid = "S01" }).RecordCount);
            Assert.Equal(1, Call("velretec.stock.page.get", new { PageIndex = 1, depotid = "S01", styleid = "st2", sku = "SKU2" }).RecordCount);
        }

        [Fact]
        public void AllocatableStockWhenP1001018Says()
        {
            Sql("insert into sys_param values ('P1001018', '可配库存')");
            var rows = Data(Call("velretec.stock.item.depotsku", new { sku = "SKU1,SKU2", depotid = "S01" }));
            // With P1001018 set, each SKU at S01 reports 6.
            Assert.Equal(new[] { 6, 6 }, rows.Select(r => (int)r["nums"]));
        }
    }
}
