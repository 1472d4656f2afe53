/*
 * Tests for paging styles, colors and sizes and for reading one style by id.
 */
namespace Backend.Tests
{
    public class StyleTests : ApiTest
    {
        [Fact]
        public void PagesStyles()
        {
            var page = Call("velretec.style.page.get", new { PageIndex = 1, PageSize = 1 });
            // With PageSize 1 the count is still 2, so RecordCount counts every matching style and
            // not only the rows on the page.
            Assert.Equal(2, page.RecordCount);
            Assert.Equal("ST1", (string)Data(page)[0]["code"]);
        }

        [Fact]
        public void GetsOneStyle()
        {
            Assert.Equal("长裤", (string)Data(Call("velretec.style.item.getone", new { styleid = "st2" }))[0]["name"]);
        }

        [Fact]
        public void PagesColorsAndSizes()
        {
            // Adds two colors and one size, so the color page counts 2 and the size page yields
            // the single size.
            Sql("insert into color values ('k1', 'RED', '红'), ('k2', 'BLU', '蓝'); insert into size values ('z1', 'M', '中码');");
            Assert.Equal(2, Call("velretec.color.page.get", new { PageIndex = 1 }).RecordCount);
            Assert.Equal("中码", (string)Data(Call("velretec.size.page.get", new { PageIndex = 1 }))[0]["name"]);
        }
    }
}
