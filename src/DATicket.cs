using Cloud.Public;
using Cloud.Public.DataAccess;

namespace CALDEREN.TalraRix.DataAccess
{
    /// <summary>
    /// Vouchers: the voucher type (vip_ticktype), the master voucher bill of a type (vip_ticket)
    /// and the vouchers issued under it (vip_ticket_sub; state 0 normal, 1 used, 2 locked).
    /// </summary>
    public class DATicket
    {
        /// <summary>Mode 0: true when the code exists. Mode 1: true when it is missing or not usable.</summary>
        public bool ChkVipTicketSub(DbBase db, object obj, int mode)
        {
            var p = new Dapper.DynamicParameters(obj);
            p.Add("mode", mode);
            var usable = db.Scalar<long>("select count(*) from vip_ticket_sub where ticket_code = @ticket_code and (@mode = 0 or state = 0)", p) > 0;
            return mode == 0 ? usable : !usable;
        }

        public DbObject Get_vip_ticktype(DbBase db, object obj)
        {
            return db.QueryOne("select * from vip_ticktype order by id");
        }

        /// <summary>The master bill of the voucher type (ticket_type).</summary>
        public DbObject Get_vip_ticket(DbBase db, object obj)
        {
            return db.QueryOne("select * from vip_ticket where ticket_type = @ticket_type", obj);
        }

        public int add_vip_ticket(DbBase db, object entity)
        {
            return db.Insert("vip_ticket", entity);
        }

        public int add_vip_ticket_sub(DbBase db, object entity)
        {
            return db.Insert("vip_ticket_sub", entity);
        }

        /// <summary>Mode 1: by id. Mode 2: by voucher code.</summary>
        public DbObject Get_vip_ticket_sub(DbBase db, object obj, int mode)
        {
            return db.QueryOne(mode == 1 ? "select * from vip_ticket_sub where id = @id" : "select * from vip_ticket_sub where ticket_code = @ticket_code", obj);
        }

        /// <summary>Redeems the voucher only while it is usable.</summary>
        public int TakeVipTicket(DbBase db, object set, object where)
        {
            var p = new Dapper.DynamicParameters(set);
            p.AddDynamicParams(where);
            return db.Execute("update vip_ticket_sub set state = @state, use_num = @use_num, use_depotid = @use_depotid, use_date = @use_date, "
                + "moddate = @moddate, moduser = @moduser where ticket_code = @ticket_code and state = 0", p);
        }

        public DbPageTable SelVipDiscTicketByPage(DbBase db, DbPageTable pt, DbObject obj)
        {
            return DAPage.Query(db, pt, "select * from vip_ticket_sub where vip_id = @vip_id and (@tickState = -1 or state = @tickState) order by crdate",
                new { vip_id = obj.GetValue("vip_id"), tickState = obj.GetInt32("tickState") });
        }
    }
}
