/*
 * Reads and writes member data: existence checks by mobile and card number, lookups by card number
 * or mobile, inserts of members and cards, and card type changes written to both card and member.
 * It also pages through one member's points adjustments, retail sales and top-ups, each filtered
 * by an optional day range. Points adjustments and top-ups are stored as a header row plus sub
 * rows inserted by separate calls.
 */
using Cloud.Public;
using Cloud.Public.DataAccess;

namespace CALDEREN.TalraRix.DataAccess
{
    /// <summary>
    /// Members (vipuser) with their cards (vipcard) and card types (viptype), points adjustments
    /// (jfchange) and top-ups (vipbalancerecord). A member is found by card number (vipcode) or
    /// mobile (mobtel).
    /// </summary>
    public class DAVip
    {
        // Optional begin_date/end_date bounds on a stored date column, compared by day.
        private static string DateRange(string column)
        {
            // A null or empty bound is ignored. Both sides go through date(), so a row stamped
            // late in the day still matches an end_date of that same day.
            return " and (coalesce(@begin_date, '') = '' or date(" + column + ") >= date(@begin_date))"
                + " and (coalesce(@end_date, '') = '' or date(" + column + ") <= date(@end_date))";
        }

        public DbArray GetVipTypeList(DbBase db, DbObject obj)
        {
            return db.Query("select * from viptype order by code");
        }

        public DbObject GetVipType(DbBase db, object obj)
        {
            return db.QueryOne("select * from viptype where id = @viptypeid", obj);
        }

        /// <summary>True when the mobile is already a member's.</summary>
        public bool GetVipUser(DbBase db, object obj)
        {
            return db.Scalar<long>("select count(*) from vipuser where cust_mobtel = @mobtel", obj) > 0;
        }

        /// <summary>True when the card number is already a card's.</summary>
        public bool GetVipCard(DbBase db, object obj)
        {
            // The card number is matched against vipcard's p1010 column, with the value taken from
            // vipcode.
            return db.Scalar<long>("select count(*) from vipcard where p1010 = @vipcode", obj) > 0;
        }

        public DbObject GetExpVipUser(DbBase db, object obj)
        {
            // A row matches on either the card number, held in cust_code, or the mobile.
            return db.QueryOne("select * from vipuser where cust_code = @vipcode or cust_mobtel = @mobtel", obj);
        }

        public DbObject GetAddVipUser(DbBase db, string id)
        {
            return db.QueryOne("select * from vipuser where id = @id", new { id });
        }

        public int adduser(DbBase db, object entity)
        {
            return db.Insert("vipuser", entity);
        }

        public int addcard(DbBase db, object entity)
        {
            return db.Insert("vipcard", entity);
        }

        public int edituser(DbBase db, object entity)
        {
            // The where value is the entity's public id property, read by reflection. Without such
            // a property GetProperty returns null and the call throws.
            return db.Update("vipuser", entity, new { id = entity.GetType().GetProperty("id").GetValue(entity) });
        }

        /// <summary>The member's card type, and the type's settings on its card.</summary>
        public int edit_vip_user_typeid(DbBase db, object entity)
        {
            // Every card whose vipid is the member's id is updated first. The returned count comes
            // only from the second statement, on vipuser.
            db.Execute("update vipcard set cardtypeid = @cardtypeid, p1001 = @p1001, p1002 = @p1002, p1005 = @p1005, p1006 = @p1006 where vipid = @id", entity);
            return db.Execute("update vipuser set cardtypeid = @cardtypeid, updateUserName = @updateUserName, updateDate = @updateDate where id = @id", entity);
        }

        public DbPageTable query(DbBase db, DbPageTable pt, DbObject obj)
        {
            return DAPage.Query(db, pt, "select * from vipuser order by cust_code");
        }

        public DbPageTable SelVipCentumByPageCode(DbBase db, DbPageTable pt, object where)
        {
            // Lists only the member's adjustment lines, each with its header's code, date, reason
            // and comment, oldest first.
            return DAPage.Query(db, pt, "select f.code, f.date, f.modifyreason, f.comment, s.centum from jfchangesub s join jfchange f on f.id = s.jfchangeid "
                + "where s.vipaccountid = @vipid" + DateRange("f.date") + " order by f.date", where);
        }

        public DbPageTable SelVipRetailByPageCode(DbBase db, DbPageTable pt, object where)
        {
            return DAPage.Query(db, pt, "select * from u_retail where vipuser_id = @vipid" + DateRange("set_date") + " order by set_date", where);
        }

        public DbPageTable SelVipBalanceByPage(DbBase db, DbPageTable pt, object where)
        {
            // Each top-up line gives its stored value and gift value amounts, together with the
            // header's code, linked order and origin.
            return DAPage.Query(db, pt, "select f.code, f.orderid, f.date, f.origin, f.comment, s.balance, s.waysums from vipbalancerecordsub s "
                + "join vipbalancerecord f on f.id = s.formid where s.vipaccountid = @vipid" + DateRange("f.date") + " order by f.date", where);
        }

        public int addJfChange(DbBase db, object entity)
        {
            return db.Insert("jfchange", entity);
        }

        public int addJfChangeSub(DbBase db, object entity)
        {
            return db.Insert("jfchangesub", entity);
        }

        public int VipBalanceAdd(DbBase db, object entity)
        {
            return db.Insert("vipbalancerecord", entity);
        }

        public int VipBalanceAddSub(DbBase db, object entity)
        {
            return db.Insert("vipbalancerecordsub", entity);
        }

        public DbObject GetVipBalance(DbBase db, object obj)
        {
            // Both the form id and the order id must match, so a record is found only under the
            // order it was recorded with.
            return db.QueryOne("select * from vipbalancerecord where id = @formid and orderid = @orderid", obj);
        }
    }
}
