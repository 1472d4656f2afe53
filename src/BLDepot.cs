/*
 * Serves paged lists of offline store records. It reads PageIndex and an optional PageSize from
 * the request object and builds a DbPageTable from them. It then passes that table and the full
 * request to DADepot.query inside a database scope, and returns the result's RecordCount with its
 * rows serialized to JSON.
 */
using CALDEREN.TalraRix.DataAccess;
using Cloud.Public;
using Cloud.Public.Entity;

namespace CALDEREN.TalraRix.BusinessLogic
{
    [ApiAttr("V+处理线下店铺档案")]
    public class BLDepot : Cloud.Public.Entity.BaseBusiness
    {
        [ApiAttr("velretec.depot.page.get", "分页获取线下店铺档案")]
        public CloudDataEntity DepotInfoByMall()
        {
            DbPageTable pageRst = new DbPageTable();
            VelretecCloudDataEntity rst = new VelretecCloudDataEntity(false, "调用失败!");
            // PageIndex is the only required key; PageSize is optional.
            DAHelp.CheckDbObjectContainsKey(self.GetDbObject, new string[] { "PageIndex" });
            using (DbBase db = self.GetDbBase()) 
            {
                DADepot da = new DADepot();
                self.CheckIntParams("页码", self.GetDbObject.GetInt32("PageIndex"), true);
                pageRst.PageIndex = self.GetDbObject.GetInt32("PageIndex");
                // PageSize is read and checked only when it is present and non-blank.
                if (self.GetDbObject.GetValue("PageSize") != null && !string.IsNullOrEmpty(self.GetDbObject.GetValue("PageSize").ToString()))
                {
                    // An absent or blank PageSize keeps the DbPageTable default.
                    var pageSize = self.GetDbObject.GetInt32("PageSize");
                    self.CheckIntParams("每页条数", pageSize, true);
                    // A PageSize of 0 or below is skipped, so the default stays.
                    if (pageSize > 0) { pageRst.PageSize = pageSize; }
                }
                var _rst = da.query(db, pageRst, self.GetDbObject);
                // The count comes from the query result's RecordCount, and Data holds its rows.
                rst = new VelretecCloudDataEntity(true, "调用成功!",_rst.RecordCount);
                rst.Data = JsonHelper.ModelToJson(_rst.Data);

            }
            return rst;
        }
    }
}
