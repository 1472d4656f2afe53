// Stand-in for the platform's own business steps: document totals (BLRefreshSummary), review
// flags (the DS… and BLFormChksure… classes), the allocation note's reversal (BLFormSureDomain),
// member accounts (BLVipAccountDomain) and the shop check (DSFormPublic). Each does in SQL what a
// job reads back; the price refresh and the retail audit check change nothing.
using Cloud.DataService.BusinessLogic.interfaces;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Domain.BusinessLogic.formchksure;

namespace Cloud.Public.BusinessLogic.domain
{
    public class BLRefreshSummary
    {
        private const string Totals = "update {0} set znums = (select coalesce(sum(nums), 0) from {1} where {2}), "
            + "spsums = (select coalesce(sum(nums * s_price), 0) from {1} where {2}), "
            + "xpsums = (select coalesce(sum(nums * x_price), 0) from {1} where {2}), "
            + "jcsums = (select coalesce(sum(nums * j_cost), 0) from {1} where {2}), "
            + "jpsums = (select coalesce(sum(nums * j_price), 0) from {1} where {2}){3} where id = @id";

        public void RefreshOrderFooter(DbBase db, string id) =>
            db.Execute(string.Format(Totals, "u_order", "u_ordersub", "order_id = @id or boxid = @id",
                ", fcalcsums = (select coalesce(sum(fssums), 0) from u_ordersub where order_id = @id)"), new { id });

        public void RefreshSell(DbBase db, string id) => db.Execute(string.Format(Totals, "u_sell", "u_sellsub", "main_id = @id", ""), new { id });

        public void RefreshQuota(DbBase db, string id) => db.Execute(string.Format(Totals, "u_quota", "u_quotasub", "main_id = @id", ""), new { id });

        public void RefreshVipBalanceRecord(DbBase db, string id) =>
            db.Execute("update vipbalancerecord set balance = (select coalesce(sum(balance), 0) from vipbalancerecordsub where formid = @id), "
                + "waysums = (select coalesce(sum(waysums), 0) from vipbalancerecordsub where formid = @id) where id = @id", new { id });
    }
}

namespace Cloud.Public.BusinessLogic.system
{
    /// <summary>Plain stand-in: the platform's price refresh; no job reads its effect.</summary>
    public class BLStylePriceRefreshPublic
    {
        public BLStylePriceRefreshPublic(IParams param) { }

        public void RefreshPricePublic(DbBase db, string id, int amountKind) { }
    }
}

namespace Cloud.Domain.BusinessLogic
{
    public class BLFormSureDomain
    {
        private readonly DbBase db;

        public BLFormSureDomain(IParams param, DbBase db) { this.db = db; }

        /// <summary>Plain stand-in: the platform's retail audit check; no job reads its effect.</summary>
        public void ChkSureRetail(EnumFormSureType type, string id, DateTime date, string remark) { }

        /// <summary>The allocation note back to unreviewed.</summary>
        public void OvSureQuota(string id, DateTime date) => db.Execute("update u_quota set chk_sure = 0, sure = 0 where id = @id", new { id });
    }

    public class BLVipAccountDomain
    {
        public BLVipAccountDomain(IParams param) { }

        /// <summary>Adds the points of the adjustment to the member.</summary>
        public void JFChangeSure(DbBase db, string id) =>
            db.Execute("update vipuser set cur_balancecentum = cur_balancecentum + s.centum from jfchangesub s "
                + "where s.jfchangeid = @id and vipuser.id = s.vipaccountid", new { id });

        /// <summary>Adds the top-up (stored value and gift value) to the member.</summary>
        public void VipBalanceRecordSure(DbBase db, string id) =>
            db.Execute("update vipuser set balance = vipuser.balance + s.balance, waysums = vipuser.waysums + s.waysums from vipbalancerecordsub s "
                + "where s.formid = @id and vipuser.id = s.vipaccountid", new { id });

        /// <summary>Takes the stored value and gift value paid in the sale off the member.</summary>
        public void RetailSure(DbBase db, string id) =>
            db.Execute("update vipuser set balance = balance - coalesce(r.use_balance, 0), waysums = waysums - coalesce(r.use_waysums, 0) "
                + "from u_retail r where r.id = @id and vipuser.id = r.vipuser_id", new { id });
    }
}

namespace Cloud.Public.BusinessLogic
{
    /// <summary>Review flags of one document table.</summary>
    public abstract class BLFormChksureBase
    {
        private readonly string table, chksureSet, sureSet;
        private readonly FormChksureEntity entity;

        protected BLFormChksureBase(FormChksureEntity entity, string table, string chksureSet, string sureSet)
        {
            this.entity = entity; this.table = table; this.chksureSet = chksureSet; this.sureSet = sureSet;
        }

        public void Chksure(DbBase db) => db.Execute("update " + table + " set " + chksureSet + " where id = @id", new { entity.id });

        public void Sure(DbBase db) => db.Execute("update " + table + " set " + sureSet + " where id = @id", new { entity.id });
    }
}

namespace Cloud.Domain.BusinessLogic.formchksure
{
    public class FormChksureEntity
    {
        public FormChksureEntity(DbObject data)
        {
            id = data.GetString("id");
            comment = data.GetString("comment");
            if (data.GetValue("date") != null) date = data.GetDateTime("date");
        }

        public string id { get; set; }
        public string userid { get; set; }
        public string username { get; set; }
        public EnumFormSureType states { get; set; }
        public string comment { get; set; }
        public DateTime date { get; set; }
    }

    /// <summary>The purchase order's review flags.</summary>
    public class BLFormChksureIndent : Cloud.Public.BusinessLogic.BLFormChksureBase
    {
        public BLFormChksureIndent(FormChksureEntity entity) : base(entity, "u_indent", "chksure = 1", "sure = 1") { }
    }

    /// <summary>The top-up's state: 1 reviewed, 2 confirmed.</summary>
    public class BLFormChksureVipBalanceRecord : Cloud.Public.BusinessLogic.BLFormChksureBase
    {
        public BLFormChksureVipBalanceRecord(FormChksureEntity entity) : base(entity, "vipbalancerecord", "isstate = 1", "isstate = 2") { }
    }
}

namespace Cloud.DataService
{
    /// <summary>Review flags of one document table: reviewed, confirmed, received.</summary>
    public abstract class DSFormBase
    {
        private readonly string table;

        protected DSFormBase(string table) { this.table = table; }

        public void ChkSure(DbBase db, string id, DateTime date, string remark) => Flag(db, "chk_sure", id);

        public void Sure(DbBase db, string id, DateTime date, string remark) => Flag(db, "sure", id);

        public void GetSure(DbBase db, string id, DateTime date, string remark) => Flag(db, "get_sure", id);

        private void Flag(DbBase db, string column, string id) => db.Execute("update " + table + " set " + column + " = 1 where id = @id", new { id });
    }
}

namespace Cloud.DataService.BusinessLogic
{
    public class DSMove : Cloud.DataService.DSFormBase { public DSMove(IParams param) : base("u_move") { } }

    public class DSMovePlan : Cloud.DataService.DSFormBase { public DSMovePlan(IParams param) : base("u_moveplan") { } }

    public class DSMsell : Cloud.DataService.DSFormBase { public DSMsell(IParams param) : base("u_msell") { } }

    public class DSQuota : Cloud.DataService.DSFormBase { public DSQuota(IParams param) : base("u_quota") { } }

    public class DSFormPublic
    {
        /// <summary>False when the depot is a shop.</summary>
        public bool CheckDepotForStore(DbBase db, string depotId) => db.Scalar<long>("select count(*) from depot where id = @depotId and is_store = 1", new { depotId }) == 0;
    }
}
