using Cloud.Public;

namespace CALDEREN.TalraRix.DataAccess
{
    /// <summary>
    /// The order (u_order) and its lines (u_ordersub) that the sale, purchase order and delivery
    /// note jobs write first. Lines point at their order by order_id, or by boxid for a purchase
    /// order; read back, each line carries its SKU's style as style_id.
    /// </summary>
    public abstract class DAOrder
    {
        /// <summary>A document's totals from its detail lines (table, and the column pointing at the document).</summary>
        protected static DbObject Summany(DbBase db, string table, string link, string id)
        {
            return db.QueryOne("select coalesce(sum(nums), 0) as znums, coalesce(sum(nums * s_price), 0) as spsums, coalesce(sum(nums * j_cost), 0) as jcsums, "
                + "coalesce(sum(nums * x_price), 0) as xpsums, coalesce(sum(nums * j_price), 0) as jpsums from " + table + " where " + link + " = @id", new { id });
        }

        public int addOrder(DbBase db, object entity)
        {
            return db.Insert("u_order", entity);
        }

        public int delOrderSub(DbBase db, string id)
        {
            return db.Execute("delete from u_ordersub where order_id = @id or boxid = @id", new { id });
        }

        public int insertOrderSub(DbBase db, object entity)
        {
            return db.Insert("u_ordersub", entity);
        }

        /// <summary>The order; the stored value and gift value it was paid with as use_balance and use_waysums.</summary>
        public DbObject GetOrder(DbBase db, string id)
        {
            return db.QueryOne("select *, sums as use_balance, zt_sums as use_waysums from u_order where id = @id", new { id });
        }

        public DbArray GetOrderSub(DbBase db, string id)
        {
            return db.Query("select s.id, s.boxid, s.states, s.clothing_id, c.style_id, s.nums, s.j_cost, s.j_price, s.x_price, s.discount, s.s_price, "
                + "s.fcalcprice, s.fssums, s.price, s.amount, s.emp_id, s.comment, s.cr_name, s.cr_date "
                + "from u_ordersub s join clothing c on c.id = s.clothing_id where s.order_id = @id or s.boxid = @id order by s.rowid", new { id });
        }
    }
}
