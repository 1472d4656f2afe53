using Cloud.Public;
using Cloud.Public.DataAccess;

namespace CALDEREN.TalraRix.DataAccess
{
    /// <summary>
    /// Shop records (depot): a shop is named by its code in the depotid key.
    /// </summary>
    public class DADepot
    {
        public DbObject getDepotInfo(DbBase db, DbObject obj)
        {
            return db.QueryOne("select * from depot where code = @depotid", new { depotid = obj.GetValue("depotid") });
        }

        public DbPageTable query(DbBase db, DbPageTable pt, DbObject obj)
        {
            return DAPage.Query(db, pt, "select * from depot order by code");
        }
    }
}
