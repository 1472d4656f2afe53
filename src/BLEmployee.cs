/*
 * Serves offline salesperson records through four endpoints that share one pattern. Each checks
 * the required request keys, opens a database scope, calls DAEmployee, and wraps the outcome in a
 * VelretecCloudDataEntity. Paging works the same way as store paging, and a single lookup returns
 * one serialized record. Quit and store transfer succeed only when the data layer returns a
 * positive count. A transfer first looks up the target store through DADepot and writes that
 * store's id.
 */
using System.Text;
using Cloud.Public;
using Cloud.Public.DataAccess;
using Cloud.Public.Entity;
using CALDEREN.TalraRix.DataAccess;
namespace CALDEREN.TalraRix.BusinessLogic
{
    [ApiAttr("V+处理线下营业员档案")]
    public class BLEmployee : Cloud.Public.Entity.BaseBusiness
    {
        [ApiAttr("velretec.employee.page.get", "分页获取线下营业员档案")]
        public CloudDataEntity EmployeeInfoByPage()
        {
            DbPageTable pageRst = new DbPageTable();
            VelretecCloudDataEntity rst = new VelretecCloudDataEntity(false, "调用失败!");
            // Only PageIndex is required; PageSize is optional and is validated only when present
            // and non-blank.
            DAHelp.CheckDbObjectContainsKey(self.GetDbObject, new string[] { "PageIndex" });
            using (DbBase db = self.GetDbBase())
            {
                DAEmployee da = new DAEmployee();
                self.CheckIntParams("页码", self.GetDbObject.GetInt32("PageIndex"), true);
                pageRst.PageIndex = self.GetDbObject.GetInt32("PageIndex");
                if (self.GetDbObject.GetValue("PageSize") != null && !string.IsNullOrEmpty(self.GetDbObject.GetValue("PageSize").ToString()))
                {
                    // A blank or absent PageSize keeps the DbPageTable default.
                    var pageSize = self.GetDbObject.GetInt32("PageSize");
                    self.CheckIntParams("每页条数", pageSize, true);
                    // A PageSize of 0 or below leaves the DbPageTable default in place.
                    if (pageSize > 0) { pageRst.PageSize = pageSize; }
                }
                var _rst = da.query(db, pageRst,self.GetDbObject);
                rst = new VelretecCloudDataEntity(true, "调用成功!", _rst.RecordCount);
                rst.Data = JsonHelper.ModelToJson(_rst.Data);

            }
            return rst;
        }

        [ApiAttr("velretec.employee.item.getone", "查询单个营业员档案")]
        public CloudDataEntity EmployeeInfoByOne()
        {
            VelretecCloudDataEntity rst = new VelretecCloudDataEntity(false, "调用失败!");
            DAHelp.CheckDbObjectContainsKey(self.GetDbObject, new string[] { "employeeid" });
            using (DbBase db = self.GetDbBase())
            {
                DAEmployee da = new DAEmployee();
                var _rst=da.EmployeeInfoByOne(db, self.GetDbObject);
                // The count is fixed at 1 whatever EmployeeInfoByOne returns.
                rst = new VelretecCloudDataEntity(true, "调用成功!",1);
                rst.Data = JsonHelper.ModelToJson( _rst);

            }
            return rst;
        }


        [ApiAttr("velretec.employee.item.quit", "导购离职")]
        public CloudDataEntity EmployeeQuit()
        {
            VelretecCloudDataEntity rst = new VelretecCloudDataEntity(false, "调用失败!");
            // Both keys must be present, and EmployeeQuit receives the whole request object.
            DAHelp.CheckDbObjectContainsKey(self.GetDbObject,new string[] { "employeeid","freeze" });
            using (DbBase db = self.GetDbBase()) 
            {
                DAEmployee da = new DAEmployee();
                var _rst = da.EmployeeQuit(db, self.GetDbObject);
                // A result of 0 is reported as the salesperson being missing or already gone, and
                // any positive value counts as success.
                if (_rst>0)
                {
                    rst = new VelretecCloudDataEntity(true, "调用成功!",1) { RecordCount = 1 };
                }
                else
                {
                    rst = new VelretecCloudDataEntity(false, "导购不存在或已离职!");
                }
            }
            return rst;
        }

        [ApiAttr("velretec.employee.item.toshop", "导购转店")]
        public CloudDataEntity EmployeeToShop()
        {
            VelretecCloudDataEntity rst = new VelretecCloudDataEntity(false, "调用失败!");
            DAHelp.CheckDbObjectContainsKey(self.GetDbObject, new string[] { "employeeid", "depotid" });
            using (DbBase db = self.GetDbBase())
            {
                var da = new DAEmployee();
                // The store is looked up from the full request object before anything is written.
                var des = new DADepot().getDepotInfo(db, self.GetDbObject);
                if (des == null || des.Count == 0)
                {
                    // Returning early keeps the initial failure entity and gives it a
                    // store-specific message.
                    rst.MessageInfo = "店铺档案不存在,请核查!";
                    return rst;
                }
                // A store record with an empty id is rejected in the same way as no record,
                // because its id is the value that gets written.
                if (string.IsNullOrEmpty(des.GetString("id")))
                {
                    rst.MessageInfo = "店铺档案不存在,请核查!";
                    return rst;
                }
                // Only employeeid from the request and the resolved store id are passed on, as an
                // anonymous object.
                var _rst = da.EmployeeToShop(db, new
                {
                    employeeid = self.GetDbObject.GetValue("employeeid"),
                    depotid = des.GetString("id")
                });
                // As with quitting, 0 is treated as the salesperson not being found, and any
                // positive value as success.
                if (_rst > 0)
                {
                    rst = new VelretecCloudDataEntity(true, "调用成功!", 1);
                }
                else
                {
                    rst = new VelretecCloudDataEntity(false, "导购不存在或已离职!");
                }
            }
            return rst;
        }
    }
}
