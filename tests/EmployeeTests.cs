/*
 * Exercises the staff API: paging, fetching one by code, leaving, and moving to another shop.
 * Effects are checked in the employee table directly.
 */
namespace Backend.Tests
{
    public class EmployeeTests : ApiTest
    {
        [Fact]
        public void PagesStaff()
        {
            // With page size 1, RecordCount still counts both seeded staff while Data holds one
            // row.
            var page = Call("velretec.employee.page.get", new { PageIndex = 1, PageSize = 1 });
            Assert.Equal(2, page.RecordCount);
            Assert.Single(Data(page));
        }

        [Fact]
        public void GetsOneByCode()
        {
            Assert.Equal("李四", (string)Data(Call("velretec.employee.item.getone", new { employeeid = "E02" }))["name"]);
        }

        [Fact]
        public void QuitMarksLeftOnce()
        {
            Assert.True(Call("velretec.employee.item.quit", new { employeeid = "E01", freeze = 1 }).Success);
            Assert.Equal(1L, Scalar<long>("select freeze from employee where code = 'E01'"));
            // A second quit gets the same refusal as an unknown employee, since freeze is already
            // 1.
            Fails(Call("velretec.employee.item.quit", new { employeeid = "E01", freeze = 1 }), "导购不存在或已离职!");
        }

        [Fact]
        public void ToShopStoresTheShopsId()
        {
            Assert.True(Call("velretec.employee.item.toshop", new { employeeid = "E01", depotid = "S02" }).Success);
            // The shop is named by its code S02, but the row is expected to keep its id d2.
            Assert.Equal("d2", Scalar<string>("select depot_id from employee where code = 'E01'"));
        }

        [Fact]
        public void ToShopRefusesUnknownShopAndLeftStaff()
        {
            Fails(Call("velretec.employee.item.toshop", new { employeeid = "E01", depotid = "S99" }), "店铺档案不存在,请核查!");
            // freeze is set in SQL so that E02 counts as having left without calling quit.
            Sql("update employee set freeze = 1 where code = 'E02'");
            Fails(Call("velretec.employee.item.toshop", new { employeeid = "E02", depotid = "S02" }), "导购不存在或已离职!");
            // Both refused moves are expected to leave E01's shop unchanged.
            Assert.Equal("d1", Scalar<string>("select depot_id from employee where code = 'E01'"));
        }
    }
}
