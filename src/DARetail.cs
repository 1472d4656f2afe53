using Cloud.Public;

namespace CALDEREN.TalraRix.DataAccess
{
    /// <summary>
    /// Sales: the order's staff shares (u_orderemp) and payments (u_orderskfs); the retail sale
    /// (u_retail) with its lines, styles, payments and staff; transfers (u_move), transfer notices
    /// (u_moveplan) and cross-merchant transfers (u_msell) with their lines and styles.
    /// </summary>
    public class DARetail : DAOrder
    {
        /// <summary>True when an order carries the external code (id).</summary>
        public bool ExistsOrder(DbBase db, object obj)
        {
            return db.Scalar<long>("select count(*) from u_order where code = @id", obj) > 0;
        }

        /// <summary>True when a retail sale was made from an order of the external code (id).</summary>
        public bool ExistsRetail(DbBase db, object obj)
        {
            return db.Scalar<long>("select count(*) from u_retail r join u_order o on o.id = r.order_id where o.code = @id", obj) > 0;
        }

        public bool ExistsSku(DbBase db, object obj)
        {
            return db.Scalar<long>("select count(*) from clothing where id = @id", obj) > 0;
        }

        public bool ExistsSkfs(DbBase db, object obj)
        {
            return db.Scalar<long>("select count(*) from skfs where name = @name", obj) > 0;
        }

        public bool ExistsEmploye(DbBase db, object obj)
        {
            return db.Scalar<long>("select count(*) from employee where code = @code", obj) > 0;
        }

        public int delOrderEmp(DbBase db, object obj)
        {
            return db.Execute("delete from u_orderemp where order_id = @order_id", obj);
        }

        public int insertOrderEmp(DbBase db, object entity)
        {
            return db.Insert("u_orderemp", entity);
        }

        public DbObject getSubSummany(DbBase db, string id)
        {
            return Summany(db, "u_ordersub", "order_id", id);
        }

        /// <summary>True when the member's stored value covers the amount.</summary>
        public bool check_balance(DbBase db, string id, string vipuser, decimal sums)
        {
            return db.Scalar<long>("select count(*) from vipuser where id = @vipuser and balance >= @sums", new { vipuser, sums }) > 0;
        }

        /// <summary>True when the member's gift value covers the amount.</summary>
        public bool check_waysums(DbBase db, string id, string vipuser, decimal sums)
        {
            return db.Scalar<long>("select count(*) from vipuser where id = @vipuser and waysums >= @sums", new { vipuser, sums }) > 0;
        }

        public int insertSkfs(DbBase db, object entity)
        {
            return db.Insert("u_orderskfs", entity);
        }

        public int editSums(DbBase db, object set, string id)
        {
            return db.Update("u_order", set, new { id });
        }

        public int AddRetail(DbBase db, object entity)
        {
            return db.Insert("u_retail", entity);
        }

        public int AddRetailSub(DbBase db, object entity)
        {
            return db.Insert("u_retailsub", entity);
        }

        public int AddRetailStyle(DbBase db, object entity)
        {
            return db.Insert("u_retailstyle", entity);
        }

        public int AddRetailSkfs(DbBase db, object entity)
        {
            return db.Insert("u_retailskfs", entity);
        }

        public int AddRetailEmp(DbBase db, object entity)
        {
            return db.Insert("u_retailemp", entity);
        }

        public DbArray GetRetailSkfs(DbBase db, string id)
        {
            return db.Query("select * from u_orderskfs where order_id = @id order by rowid", new { id });
        }

        public DbArray GetRetailEmp(DbBase db, string id)
        {
            return db.Query("select * from u_orderemp where order_id = @id order by rowid", new { id });
        }

        /// <summary>The sale's totals from its lines; zt_sums is the gift value it was paid with.</summary>
        public DbObject GetRetailSummany(DbBase db, string id)
        {
            var sum = Summany(db, "u_retailsub", "sale_id", id);
            sum["zt_sums"] = db.Scalar<decimal>("select coalesce(sum(sums), 0) from u_retailskfs where sale_id = @id and skfs_id = '储值抵扣'", new { id });
            return sum;
        }

        public int UpdateRetailSummany(DbBase db, object sum, string id)
        {
            return db.Update("u_retail", sum, new { id });
        }

        public int edit_status(DbBase db, object set, object where)
        {
            return db.Update("u_retail", set, where);
        }

        public DbObject GetMoveSummany(DbBase db, string id)
        {
            return Summany(db, "u_movesub", "move_id", id);
        }

        public int UpdateMoveSummany(DbBase db, object sum, string id)
        {
            return db.Update("u_move", sum, new { id });
        }

        public DbObject GetMovePlanSummany(DbBase db, string id)
        {
            return Summany(db, "u_moveplansub", "moveplan_id", id);
        }

        public int UpdateMovePlanSummany(DbBase db, object sum, string id)
        {
            return db.Update("u_moveplan", sum, new { id });
        }

        public DbObject GetMSellSummany(DbBase db, string id)
        {
            return Summany(db, "u_msellsub", "msell_id", id);
        }

        public int UpdateMSellSummany(DbBase db, object sum, string id)
        {
            return db.Update("u_msell", sum, new { id });
        }

        /// <summary>The transfer notice; its shipping and receiving merchants as setmerchant_id and merchant_id, its business date as set_date.</summary>
        public DbObject GetMovePlan(DbBase db, string id)
        {
            return db.QueryOne("select *, source_cid as setmerchant_id, target_cid as merchant_id, date_biz as set_date from u_moveplan where id = @id", new { id });
        }

        /// <summary>The notice's style rows, each with its style as style_id.</summary>
        public DbArray GetMovePlanStyle(DbBase db, string id)
        {
            return db.Query("select *, styleid as style_id from u_moveplanstyle where moveplan_id = @id order by stylecode", new { id });
        }

        /// <summary>The notice's lines, each with the style of its style row as style_id.</summary>
        public DbArray GetMovePlanSub(DbBase db, string id)
        {
            return db.Query("select s.id, s.clothing_id, t.styleid as style_id, s.nums, s.j_cost, s.j_price, s.x_price, s.discount, s.s_price "
                + "from u_moveplansub s join u_moveplanstyle t on t.id = s.style_id where s.moveplan_id = @id order by s.rowid", new { id });
        }

        public int AddMoveStyle(DbBase db, object entity)
        {
            return db.Insert("u_movestyle", entity);
        }

        public int AddMoveSub(DbBase db, object entity)
        {
            return db.Insert("u_movesub", entity);
        }

        public int AddMsellStyle(DbBase db, object entity)
        {
            return db.Insert("u_msellstyle", entity);
        }

        public int AddMsellSub(DbBase db, object entity)
        {
            return db.Insert("u_msellsub", entity);
        }
    }
}
