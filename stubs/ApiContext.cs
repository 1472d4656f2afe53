// Stand-in for the platform's request context (self): the request's parameters, a fixed API user
// (sign-in is the platform's and is not rebuilt), the database, system parameters and helpers.
using Cloud.DataService.BusinessLogic.BaseData;
using Cloud.DataService.BusinessLogic.interfaces;

namespace Cloud.Public.Entity.system
{
    public class ApiContext : IParams
    {
        private DbObject systemParams;

        public ApiContext(DbObject request) { GetDbObject = request; }

        public DbObject GetDbObject { get; }
        public string UserId => "1";
        public string UserName => "api";
        public string MenuId => "0";
        public DateTime GetDate => DateTime.Now;
        public string NewId => Guid.NewGuid().ToString("N");
        public IParams Params => this;
        public DbObject SystemParams => systemParams ??= SystemParamData.Read();

        public DbBase GetDbBase() => new DbBase();

        /// <summary>Lets zero and negative values through; refuses a value past the safe bound (code 301).</summary>
        public void CheckIntParams(string name, int value, bool check = false)
        {
            if (value > 100000) throw new ResultException(name + "参数超出安全范围!", 301);
        }

        public void CheckStringParams(string name, string value, bool check = false, int code = 301)
        {
            if (string.IsNullOrWhiteSpace(value)) throw new ResultException(name + "不能为空!", code);
        }

        public int TableInsert(DbBase db, string table, object model) => db.Insert(table, model);

        public int TableUpdate(DbBase db, string table, object set, object where) => db.Update(table, set, where);
    }
}
