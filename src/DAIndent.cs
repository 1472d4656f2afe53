/*
 * Checks and writes for purchase orders. Existence tests are keyed by a retail bill or a
 * clothingid. Detail and style rows are inserted one at a time. Totals are recomputed from the
 * detail lines and written back onto the u_indent row.
 */
using Cloud.Public;

namespace CALDEREN.TalraRix.DataAccess
{
    /// <summary>
    /// Purchase orders (u_indent) with their detail lines (u_indentsub) and style rows
    /// (u_indentstyle), made from an order.
    /// </summary>
    public class DAIndent : DAOrder
    {
        /// <summary>
        /// The parameter object must carry a retail member, which is matched against the order's
        /// bill. Any count above zero means it exists.
        /// </summary>
        public bool ExistsOrder(DbBase db, object obj)
        {
            return db.Scalar<long>("select count(*) from u_order where bill = @retail", obj) > 0;
        }

        public bool ExistsIndent(DbBase db, object obj)
        {
            return db.Scalar<long>("select count(*) from u_indent where bill = @retail", obj) > 0;
        }

        public bool ExistsSku(DbBase db, object obj)
        {
            return db.Scalar<long>("select count(*) from clothing where id = @clothingid", obj) > 0;
        }

        public int AddIndentSub(DbBase db, object entity)
        {
            return db.Insert("u_indentsub", entity);
        }

        public int AddIndentStyle(DbBase db, object entity)
        {
            return db.Insert("u_indentstyle", entity);
        }

        /// <summary>
        /// Totals sum the u_indentsub rows whose code column equals id. With no such rows every sum
        /// comes back 0 through coalesce, not null.
        /// </summary>
        public DbObject GetIndentSummany(DbBase db, string id)
        {
            return Summany(db, "u_indentsub", "code", id);
        }

        /// <summary>
        /// Each member of sumation is written as a column of the u_indent row whose id matches.
        /// </summary>
        public int UpdateIndentSummany(DbBase db, object sumation, string id)
        {
            return db.Update("u_indent", sumation, new { id });
        }
    }
}
