/*
 * Serves product master data: a paged style list, a single style looked up by styleid, and paged
 * color and size lists, all read through DAStyle with no stock mode involved. The paged methods
 * share one sequence: require PageIndex, range-check it and store it in a fresh DbPageTable.
 * PageSize is applied only when it is present, non-empty and positive, and then the matching
 * DAStyle method is called with the whole request object. RecordCount comes from the returned page
 * table or, for the single lookup, from the array's row count.
 */
using Cloud.DataService.BusinessLogic;
using Cloud.Domain.BusinessLogic;
using Cloud.Public;
using Cloud.Public.BusinessLogic.enums;
using Cloud.Public.DataAccess;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Domain;
using Cloud.Public.Entity;
using CALDEREN.TalraRix.DataAccess;

namespace CALDEREN.TalraRix.BusinessLogic
{
    [ApiAttr("V+处理线下商品资料")]
    public class BLStyle : BaseBusiness
    {

        /// <summary>
        /// 分页查询款式资料
        /// </summary>
        /// <returns></returns>
        [ApiAttr("velretec.style.page.get", "分页查询款式资料")]
        public CloudDataEntity StyleInfoByPage()
        {
            // A new DbPageTable is created per call, so its defaults stand for anything the
            // request does not set.
            DbPageTable pt = new DbPageTable();
            CloudDataEntity cloudEntity = new VelretecCloudDataEntity(false, "调用失败!");
            DAHelp.CheckDbObjectContainsKey(self.GetDbObject, new string[] { "PageIndex" });
            using (var db = self.GetDbBase())
            {
                DAStyle da = new DAStyle();
                // The range check is made before pt is touched and before any query runs.
                self.CheckIntParams("页码", self.GetDbObject.GetInt32("PageIndex"));//安全校验页码参数 301安全参数范围不正确
                pt.PageIndex = self.GetDbObject.GetInt32("PageIndex");//把页码记录到DbPageTable参数
                if (self.GetDbObject.GetValue("PageSize") != null && !string.IsNullOrEmpty(self.GetDbObject.GetValue("PageSize").ToString()))
                {
                    int pageSize = self.GetDbObject.GetInt32("PageSize");

                    self.CheckIntParams("每页条数", pageSize);//安全校验每页条数参数 301安全参数范围不正确
                    // A size that passes the check but is not positive is dropped, keeping pt's
                    // default page size.
                    if (pageSize > 0)
                        pt.PageSize = pageSize;//把每页记录到DbPageTable参数
                }
                // All request keys reach DAStyle.query as conditions, while the page settings
                // themselves travel in pt.
                DbPageTable pageT = da.query(db, pt, self.GetDbObject);
                cloudEntity = new VelretecCloudDataEntity(true, "调用成功!");
                cloudEntity.Data = JsonHelper.ModelToJson(pageT.Data);
                cloudEntity.RecordCount = pageT.RecordCount;


            }
            return cloudEntity;
        }

        /// <summary>
        /// 查询指定款式
        /// </summary>
        /// <returns></returns>
        [ApiAttr("velretec.style.item.getone", "查询指定款式资料")]
        public CloudDataEntity StyleInfoByOne()
        {

            CloudDataEntity cloudEntity = new VelretecCloudDataEntity(false, "调用失败!");
            // Only styleid is verified; the lookup still receives the full request object.
            DAHelp.CheckDbObjectContainsKey(self.GetDbObject, new string[] { "styleid" });//验证参数是否存在
            using (var db = self.GetDbBase())
            {
                DbArray distribute = new DAStyle().StyleInfoByOne(db, self.GetDbObject);
                cloudEntity = new VelretecCloudDataEntity(true, "调用成功!");
                cloudEntity.Data = JsonHelper.ModelToJson(distribute);
                // RecordCount is the row count of the returned array, so a styleid with no match
                // still returns a success entity with 0.
                cloudEntity.RecordCount = distribute.Count;
            }
            return cloudEntity;
        }

        /// <summary>
        /// 分页查询颜色资料
        /// </summary>
        /// <returns></returns>
        [ApiAttr("velretec.color.page.get", "分页查询颜色资料")]
        public CloudDataEntity ColorInfoByPage()
        {
            DbPageTable pt = new DbPageTable();
            CloudDataEntity cloudEntity = new VelretecCloudDataEntity(false, "调用失败!");
            DAHelp.CheckDbObjectContainsKey(self.GetDbObject, new string[] { "PageIndex" });
            using (var db = self.GetDbBase())
            {
                DAStyle da = new DAStyle();
                self.CheckIntParams("页码", self.GetDbObject.GetInt32("PageIndex"));//安全校验页码参数 301安全参数范围不正确
                pt.PageIndex = self.GetDbObject.GetInt32("PageIndex");//把页码记录到DbPageTable参数
                if (self.GetDbObject.GetValue("PageSize") != null && !string.IsNullOrEmpty(self.GetDbObject.GetValue("PageSize").ToString()))
                {
                    int pageSize = self.GetDbObject.GetInt32("PageSize");

                    self.CheckIntParams("每页条数", pageSize);//安全校验每页条数参数 301安全参数范围不正确
                    if (pageSize > 0)
                        pt.PageSize = pageSize;//把每页记录到DbPageTable参数
                }
                // Colors use the same paging steps as styles but a dedicated DAStyle method.
                DbPageTable pageT = da.ColorInfoByPage(db, pt, self.GetDbObject);
                cloudEntity = new VelretecCloudDataEntity(true, "调用成功!");
                cloudEntity.Data = JsonHelper.ModelToJson(pageT.Data);
                cloudEntity.RecordCount = pageT.RecordCount;
            }
            return cloudEntity;
        }

        /// <summary>
        /// 分页查询尺寸资料
        /// </summary>
        /// <returns></returns>
        [ApiAttr("velretec.size.page.get", "分页查询尺码资料")]
        public CloudDataEntity SizeInfoByPage()
        {
            DbPageTable pt = new DbPageTable();
            CloudDataEntity cloudEntity = new VelretecCloudDataEntity(false, "调用失败!");
            DAHelp.CheckDbObjectContainsKey(self.GetDbObject, new string[] { "PageIndex" });
            using (var db = self.GetDbBase())
            {
                DAStyle da = new DAStyle();
                self.CheckIntParams("页码", self.GetDbObject.GetInt32("PageIndex"));//安全校验页码参数 301安全参数范围不正确
                pt.PageIndex = self.GetDbObject.GetInt32("PageIndex");//把页码记录到DbPageTable参数
                if (self.GetDbObject.GetValue("PageSize") != null && !string.IsNullOrEmpty(self.GetDbObject.GetValue("PageSize").ToString()))
                {
                    int pageSize = self.GetDbObject.GetInt32("PageSize");

                    self.CheckIntParams("每页条数", pageSize);//安全校验每页条数参数 301安全参数范围不正确
                    if (pageSize > 0)
                        pt.PageSize = pageSize;//把每页记录到DbPageTable参数
                }
                // Sizes follow the identical path through DAStyle.SizeInfoByPage, so any change to
                // the paging rules has to be repeated in each paged method here.
                DbPageTable pageT = da.SizeInfoByPage(db, pt, self.GetDbObject);
                cloudEntity = new VelretecCloudDataEntity(true, "调用成功!");
                cloudEntity.Data = JsonHelper.ModelToJson(pageT.Data);
                cloudEntity.RecordCount = pageT.RecordCount;
            }
            return cloudEntity;
        }

    }
}
