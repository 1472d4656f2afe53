using Cloud.Public;
using Cloud.Public.DataAccess;

namespace CALDEREN.TalraRix.DataAccess
{
    /// <summary>
    /// Sales staff records (employee): a staff member is named by its code in the employeeid key;
    /// freeze 0 is working, any other value has left.
    /// </summary>
    public class DAEmployee
    {
        public DbPageTable query(DbBase db, DbPageTable pt, DbObject obj)
        {
            return DAPage.Query(db, pt, "select * from employee order by code");
        }

        public DbObject EmployeeInfoByOne(DbBase db, DbObject obj)
        {
            return db.QueryOne("select * from employee where code = @employeeid", new { employeeid = obj.GetValue("employeeid") });
        }

        public int EmployeeQuit(DbBase db, DbObject obj)
        {
            return db.Execute("update employee set freeze = @freeze where code = @employeeid and freeze = 0",
                new { employeeid = obj.GetValue("employeeid"), freeze = obj.GetValue("freeze") });
        }

        public int EmployeeToShop(DbBase db, object obj)
        {
            return db.Execute("update employee set depot_id = @depotid where code = @employeeid and freeze = 0", obj);
        }
    }
}
