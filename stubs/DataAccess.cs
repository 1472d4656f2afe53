// Stand-in for the platform's data-access helpers: paged queries (DAPage), bill numbers
// (DASystemFormBill, a running number per form type in sys_formbill) and the system parameters
// (SystemParamData, the sys_param table).
using Cloud.Public.Entity;
using Cloud.Public;
using Dapper;

namespace Cloud.Public.DataAccess
{
    public static class DAPage
    {
        /// <summary>Fills the page's RecordCount and Data from a select (with its order by).</summary>
        public static DbPageTable Query(DbBase db, DbPageTable page, string select, object param = null)
        {
            var p = new DynamicParameters(param);
            page.RecordCount = db.Scalar<int>("select count(*) from (" + select + ")", p);
            p.Add("PageSize", page.PageSize);
            p.Add("PageSkip", (page.PageIndex - 1) * page.PageSize);
            page.Data = db.Query(select + " limit @PageSize offset @PageSkip", p);
            return page;
        }
    }
}

namespace Cloud.Public.DataAccess.system
{
    public class DASystemFormBill
    {
        /// <summary>A new bill number: the form type's number and its next running number.</summary>
        public string GetID(DbBase db, EnumFormType formType, string userId, string id)
        {
            var num = db.Scalar<long>("insert into sys_formbill (formtype, num) values (@formType, 1) "
                + "on conflict (formtype) do update set num = num + 1 returning num", new { formType = (int)formType });
            return (int)formType + num.ToString("D6");
        }
    }
}

namespace Cloud.DataService.BusinessLogic.BaseData
{
    public static class SystemParamData
    {
        public static DbObject Read()
        {
            var values = new DbObject();
            using (var db = new DbBase())
            {
                foreach (var row in db.Query("select code, value from sys_param")) values[row.GetString("code")] = row.GetValue("value");
            }
            return values;
        }
    }
}
