using Cloud.Public;

namespace CALDEREN.TalraRix.DataAccess
{
    /// <summary>
    /// Delivery notes: the allocation note (u_quota) and the delivery note (u_sell), each with
    /// style rows and lines; the pick notice (u_sellpick) and the document relation (formref).
    /// A note belongs to the external code (cz_code) of the order whose bill it carries.
    /// </summary>
    public class DASellPick : DAOrder
    {
        private const string SellOfRetail = "select s.id from u_sell s join u_order o on o.bill = s.bill where o.cz_code = @retail";

        public bool ExistsOrder(DbBase db, object obj)
        {
            return db.Scalar<long>("select count(*) from u_order where cz_code = @retail", obj) > 0;
        }

        public bool ExistsSell(DbBase db, object obj)
        {
            return db.Scalar<long>("select count(*) from (" + SellOfRetail + ")", obj) > 0;
        }

        public bool ExistsSku(DbBase db, object obj)
        {
            return db.Scalar<long>("select count(*) from clothing where id = @clothingid", obj) > 0;
        }

        /// <summary>The order's lines summed by style.</summary>
        public DbArray Getstyle(DbBase db, string id)
        {
            return db.Query("select c.style_id, sum(s.nums) as nums, max(s.j_cost) as j_cost, max(s.j_price) as j_price, max(s.x_price) as x_price, "
                + "max(s.discount) as discount, max(s.s_price) as s_price from u_ordersub s join clothing c on c.id = s.clothing_id "
                + "where s.order_id = @id group by c.style_id order by min(s.rowid)", new { id });
        }

        public int AddQuota(DbBase db, object entity)
        {
            return db.Insert("u_quota", entity);
        }

        public int AddQuotaStyle(DbBase db, object entity)
        {
            return db.Insert("u_quotastyle", entity);
        }

        public int AddQuotaSub(DbBase db, object entity)
        {
            return db.Insert("u_quotasub", entity);
        }

        public DbObject GetQuota(DbBase db, string id)
        {
            return db.QueryOne("select * from u_quota where id = @id", new { id });
        }

        public DbArray GetQuotaStyle(DbBase db, string id)
        {
            return db.Query("select * from u_quotastyle where main_id = @id order by number", new { id });
        }

        public int AddSell(DbBase db, object entity)
        {
            return db.Insert("u_sell", entity);
        }

        public int AddSellStyle(DbBase db, object entity)
        {
            return db.Insert("u_sellstyle", entity);
        }

        public int AddSellSub(DbBase db, object entity)
        {
            return db.Insert("u_sellsub", entity);
        }

        /// <summary>The delivery note's review and pick flags; pick_states -1 when it has no pick row.</summary>
        public DbObject check_status(DbBase db, string id)
        {
            return db.QueryOne("select s.id, s.chk_sure, s.bypick, coalesce(p.states, -1) as pick_states from u_sell s "
                + "left join u_sellpick p on p.sellpickid = s.id where s.id = @id", new { id });
        }

        public int edit(DbBase db, object set, string id)
        {
            return db.Update("u_sell", set, new { id });
        }

        public int insertSellPick(DbBase db, object entity)
        {
            return db.Insert("u_sellpick", entity);
        }

        public DbObject formrefbill(DbBase db, string formid, int formid_type, int bossid)
        {
            return db.QueryOne("select * from formref where formid = @formid and formid_type = @formid_type and bossid = @bossid", new { formid, formid_type, bossid });
        }

        public int AddFromRef(DbBase db, object entity)
        {
            return db.Insert("formref", entity);
        }

        public int UptFromRef(DbBase db, string formid, int formid_type)
        {
            return db.Execute("update formref set deleted = 1, boss_match = 1 where formid = @formid and formid_type = @formid_type", new { formid, formid_type });
        }

        /// <summary>True when the code's delivery note has shipped.</summary>
        public bool ExistsDelSell(DbBase db, object obj)
        {
            return db.Scalar<long>("select count(*) from u_sell where send_flag = 1 and id in (" + SellOfRetail + ")", obj) > 0;
        }

        /// <summary>True when the code's delivery note has been picked (its pick row past waiting).</summary>
        public bool ExistsDelSellPick(DbBase db, object obj)
        {
            return db.Scalar<long>("select count(*) from u_sellpick where states <> 0 and sellpickid in (" + SellOfRetail + ")", obj) > 0;
        }

        /// <summary>Deletes the code's delivery notes with their rows, pick rows and order relation; the count of notes deleted.</summary>
        public int DelSellandPick(DbBase db, object obj)
        {
            db.Execute("delete from formref where formid_type = @_type and bossid = @boss_type and formid in (select id from u_quota where rel_code = @retail)", obj);
            foreach (var table in new[] { "u_sellpick where sellpickid", "u_sellsub where main_id", "u_sellstyle where main_id" })
            {
                db.Execute("delete from " + table + " in (" + SellOfRetail + ")", obj);
            }
            return db.Execute("delete from u_sell where id in (" + SellOfRetail + ")", obj);
        }

        /// <summary>The allocation note made for the code, or null.</summary>
        public DbObject CHK_CZ_Quota(DbBase db, string retail)
        {
            return db.QueryOne("select * from u_quota where rel_code = @retail", new { retail });
        }
    }
}
