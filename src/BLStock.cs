/*
 * Exposes stock-query endpoints that each check the request for a required key, open a database
 * connection, and pick a stock mode from system parameter P1001018. The request object and that
 * mode are then handed to DAStock. The single-style, single-SKU and SKU-across-depots calls
 * serialize a DbArray and set RecordCount to its row count. The paged call first fills a
 * DbPageTable from PageIndex and an optional PageSize. Each method starts from a failure entity
 * and replaces it with a success entity only after the DAStock call has returned.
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
    [ApiAttr("V+处理线下商品库存")]
    public class BLStock : BaseBusiness
    {
        /// <summary>
        /// 查询指定款式库存信息
        /// </summary>
        /// <returns></returns>
        [ApiAttr("velretec.stock.item.getstyle", "查询指定款式库存信息")]
        public CloudDataEntity DepotStyleStockByOne()
        {
            CloudDataEntity cloudEntity = new VelretecCloudDataEntity(false, "调用失败!");
            DAHelp.CheckDbObjectContainsKey(self.GetDbObject, new string[] { "styleid" });//验证参数是否存在
            using (var db = self.GetDbBase())
            {
                // Mode resolution: only the exact text 可配库存 in P1001018 gives 1. An empty, missing
                // or any other value leaves 0, so a value with a trailing space still queries
                // total stock.
                int SalesType = 0;//0总库存 1 可配库存
                //查询是否为可配库存模式
                if (!string.IsNullOrEmpty(self.SystemParams.GetString("P1001018")) && self.SystemParams.GetString("P1001018") == "可配库存")
                {
                    SalesType = 1;
                }

                // The whole request object goes to DAStock, so it sees every key the caller sent,
                // not only styleid.
                DbArray distribute = new DAStock().DepotStyleStockByOne(db, self.GetDbObject, SalesType);
                cloudEntity = new VelretecCloudDataEntity(true, "调用成功!");
                cloudEntity.Data = JsonHelper.ModelToJson(distribute);
                // RecordCount is the number of rows in the returned array, so an empty result
                // still yields a success entity with 0.
                cloudEntity.RecordCount = distribute.Count;
            }
            return cloudEntity;
        }

        /// <summary>
        /// 查询指定SKU库存信息
        /// </summary>
        /// <returns></returns>
        [ApiAttr("velretec.stock.item.getsku", "查询指定SKU库存信息")]
        public CloudDataEntity DepotSkuStockByOne()
        {
            CloudDataEntity cloudEntity = new VelretecCloudDataEntity(false, "调用失败!");
            DAHelp.CheckDbObjectContainsKey(self.GetDbObject, new string[] { "sku" });//验证参数是否存在
            using (var db = self.GetDbBase())
            {
                int SalesType = 0;//0总库存 1 可配库存
                //查询是否为可配库存模式
                if (!string.IsNullOrEmpty(self.SystemParams.GetString("P1001018")) && self.SystemParams.GetString("P1001018") == "可配库存")
                {
                    SalesType = 1;
                }

                // Same flow as the style lookup, keyed on sku instead of styleid, with the mode
                // computed above passed through unchanged.
                DbArray distribute = new DAStock().DepotSkuStockByOne(db, self.GetDbObject, SalesType);
                cloudEntity = new VelretecCloudDataEntity(true, "调用成功!");
                cloudEntity.Data = JsonHelper.ModelToJson(distribute);
                cloudEntity.RecordCount = distribute.Count;
            }
            return cloudEntity;
        }

        /// <summary>
        /// 分页查询店铺款式SKU库存信息
        /// </summary>
        /// <returns></returns>
        [ApiAttr("velretec.stock.page.get", "分页查询店铺款式SKU库存信息(提供店铺,款式,SKU 三个可选条件)")]
        public CloudDataEntity DepotSkuStockByPage()
        {
            DbPageTable pt = new DbPageTable();
            CloudDataEntity cloudEntity = new VelretecCloudDataEntity(false, "调用失败!");
            DAHelp.CheckDbObjectContainsKey(self.GetDbObject, new string[] { "PageIndex" });
            using (var db = self.GetDbBase())
            {
                int SalesType = 0;//0总库存 1 可配库存
                //查询是否为可配库存模式
                if (!string.IsNullOrEmpty(self.SystemParams.GetString("P1001018")) && self.SystemParams.GetString("P1001018") == "可配库存")
                {
                    SalesType = 1;
                }

                DAStock da = new DAStock();
                // The range check on the page number runs before pt is touched and before any
                // query is issued.
                self.CheckIntParams("页码", self.GetDbObject.GetInt32("PageIndex"));//安全校验页码参数 301安全参数范围不正确
                pt.PageIndex = self.GetDbObject.GetInt32("PageIndex");//把页码记录到DbPageTable参数
                // PageSize is optional: when it is absent or empty, pt keeps the size DbPageTable
                // starts with. A value that passes the range check but is not positive is also
                // ignored, e.g. PageSize=0 leaves the default in place.
                if (self.GetDbObject.GetValue("PageSize") != null && !string.IsNullOrEmpty(self.GetDbObject.GetValue("PageSize").ToString()))
                {
                    int pageSize = self.GetDbObject.GetInt32("PageSize");

                    self.CheckIntParams("每页条数", pageSize);//安全校验每页条数参数 301安全参数范围不正确
                    if (pageSize > 0)
                        pt.PageSize = pageSize;//把每页记录到DbPageTable参数
                }
                // Data is serialized from the returned page table, and RecordCount is copied from
                // that table rather than counted from Data.
                DbPageTable pageT = da.query(db, pt, self.GetDbObject, SalesType);
                cloudEntity = new VelretecCloudDataEntity(true, "调用成功!");
                cloudEntity.Data = JsonHelper.ModelToJson(pageT.Data);
                cloudEntity.RecordCount = pageT.RecordCount;
            }
            return cloudEntity;
        }

        /// <summary>
        /// 查询指定SKU在所有门店的库存
        /// </summary>
        /// <returns></returns>
        [ApiAttr("velretec.stock.item.depotsku", "查询SKU在所有门店的库存(提供店铺,SKU 两个可选条件，多个SKU按逗号分开)")]
        public CloudDataEntity SkuStockInDepotList()
        {
            CloudDataEntity cloudEntity = new VelretecCloudDataEntity(false, "调用失败!");
            // Only the key sku is verified; nothing here splits a comma-separated list, so the raw
            // value reaches DAStock inside the request object.
            DAHelp.CheckDbObjectContainsKey(self.GetDbObject, new string[] { "sku" });//验证参数是否存在
            using (var db = self.GetDbBase())
            {
                int SalesType = 0;//0总库存 1 可配库存
                //查询是否为可配库存模式
                if (!string.IsNullOrEmpty(self.SystemParams.GetString("P1001018")) && self.SystemParams.GetString("P1001018") == "可配库存")
                {
                    SalesType = 1;
                }

                DbArray distribute = new DAStock().SkuStockInDepotList(db, self.GetDbObject, SalesType);
                cloudEntity = new VelretecCloudDataEntity(true, "调用成功!");
                cloudEntity.Data = JsonHelper.ModelToJson(distribute);
                cloudEntity.RecordCount = distribute.Count;
            }
            return cloudEntity;
        }
    }
}
