/*
 * Reads stock per shop and SKU by joining stock to depot, clothing and style. Each row gives shop
 * code and name, style id and code, SKU code and a quantity. Every query shares the Select head
 * and the OrderBy tail. salesType is bound as a parameter that the SQL case reads.
 */
using Cloud.Public;
using Cloud.Public.DataAccess;

namespace CALDEREN.TalraRix.DataAccess
{
    /// <summary>
    /// Stock per shop and SKU. salesType 1 gives the allocatable quantity (on hand less what is
    /// reserved), 0 the quantity on hand. A sku key may name several SKU codes separated by commas.
    /// </summary>
    public class DAStock
    {
        /// <summary>
        /// With salesType 1, a row with nums 10 and lock_nums 3 reports 7. Any other value reports
        /// 10.
        /// </summary>
        private const string Select = "select d.code as depotid, d.name as depotname, st.id as styleid, st.code as stylecode, c.code as sku, "
            + "case when @salesType = 1 then k.nums - k.lock_nums else k.nums end as nums "
            + "from stock k join depot d on d.id = k.depot_id join clothing c on c.id = k.clothing_id join style st on st.id = c.style_id ";
        /// <summary>
        /// Spaces are removed and commas added at both ends, so 'A1, B2' becomes ',A1,B2,'. Code B2
        /// then matches '%,B2,%', while code B does not.
        /// </summary>
        private const string SkuIn = "',' || replace(@sku, ' ', '') || ',' like '%,' || c.code || ',%'";
        private const string OrderBy = " order by d.code, c.code";

        public DbArray DepotStyleStockByOne(DbBase db, DbObject obj, int salesType)
        {
            return db.Query(Select + "where st.id = @styleid" + OrderBy, new { styleid = obj.GetValue("styleid"), salesType });
        }

        public DbArray DepotSkuStockByOne(DbBase db, DbObject obj, int salesType)
        {
            return db.Query(Select + "where " + SkuIn + OrderBy, new { sku = obj.GetString("sku"), salesType });
        }

        public DbPageTable query(DbBase db, DbPageTable pt, DbObject obj, int salesType)
        {
            // Each filter is skipped when its value is null or empty, so an empty request pages
            // through all stock.
            return DAPage.Query(db, pt, Select + "where (coalesce(@depotid, '') = '' or d.code = @depotid) and (coalesce(@styleid, '') = '' or st.id = @styleid) "
                + "and (coalesce(@sku, '') = '' or " + SkuIn + ")" + OrderBy,
                new { depotid = obj.GetString("depotid"), styleid = obj.GetString("styleid"), sku = obj.GetString("sku"), salesType });
        }

        public DbArray SkuStockInDepotList(DbBase db, DbObject obj, int salesType)
        {
            // An empty sku becomes ',,', which matches no code, so no rows come back. An empty
            // depotid widens to every shop.
            return db.Query(Select + "where " + SkuIn + " and (coalesce(@depotid, '') = '' or d.code = @depotid)" + OrderBy,
                new { sku = obj.GetString("sku"), depotid = obj.GetString("depotid"), salesType });
        }
    }
}
