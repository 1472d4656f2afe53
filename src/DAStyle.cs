/*
 * Read-only lookups of styles, colours and sizes. The paged lists pass fixed SQL sorted by code to
 * DAPage.Query and do not read obj.
 */
using Cloud.Public;
using Cloud.Public.DataAccess;

namespace CALDEREN.TalraRix.DataAccess
{
    /// <summary>
    /// Styles, colours and sizes; a style is named by its id in the styleid key.
    /// </summary>
    public class DAStyle
    {
        public DbPageTable query(DbBase db, DbPageTable pt, DbObject obj)
        {
            return DAPage.Query(db, pt, "select * from style order by code");
        }

        /// <summary>
        /// Returns a list rather than one record. The list is empty when no style has the styleid.
        /// </summary>
        public DbArray StyleInfoByOne(DbBase db, DbObject obj)
        {
            return db.Query("select * from style where id = @styleid", new { styleid = obj.GetValue("styleid") });
        }

        public DbPageTable ColorInfoByPage(DbBase db, DbPageTable pt, DbObject obj)
        {
            return DAPage.Query(db, pt, "select * from color order by code");
        }

        public DbPageTable SizeInfoByPage(DbBase db, DbPageTable pt, DbObject obj)
        {
            return DAPage.Query(db, pt, "select * from size order by code");
        }
    }
}
