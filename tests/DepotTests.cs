/*
 * Checks depot paging. RecordCount counts all four seeded depots, page 2 of size 3 holds only the
 * fourth, W01, and a request without PageIndex fails with a message naming it.
 */
namespace Backend.Tests
{
    public class DepotTests : ApiTest
    {
        [Fact]
        public void PagesShopsWithTotalCount()
        {
            var page = Call("velretec.depot.page.get", new { PageIndex = 2, PageSize = 3 });
            Assert.Equal(4, page.RecordCount);
            Assert.Equal("W01", (string)Data(page)[0]["code"]);
        }

        [Fact]
        public void MissingPageIndexIsRefused()
        {
            Fails(Call("velretec.depot.page.get", new { PageSize = 2 }), "PageIndex");
        }
    }
}
