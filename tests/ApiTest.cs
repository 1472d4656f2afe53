/*
 * Base of the API tests. Each test object points VELRETEC_DB at its own temporary file and seeds
 * master data through the stub DbBase; the first connection to the empty file builds the tables
 * from schema.sql. Dispose deletes the file. Call sends parameters as JSON through ApiHost.Invoke,
 * Data and Fails check the result, and Sql and Scalar change or read the database directly, each
 * on a connection of its own. Parallel runs are turned off because the environment variable is
 * process-wide, so tests running together would repoint each other's database.
 */
using Cloud.Public;
using Cloud.Public.Domain;
using Cloud.Public.Entity;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
    /// <summary>
    /// Each test gets a new database file made from schema.sql, with master data: shops S01, S02
    /// (merchant m1) and S03 (m2), warehouse W01, staff E01 and E02, two styles with a SKU each.
    /// </summary>
    public abstract class ApiTest : IDisposable
    {
        /// <summary>
        /// A new GUID per test object gives every test a separate, empty database file.
        /// </summary>
        private readonly string path = Path.Combine(Path.GetTempPath(), "velretec-" + Guid.NewGuid().ToString("N") + ".db");

        protected ApiTest()
        {
            // This must come before the first DbBase is opened, because DbBase reads the variable
            // in its constructor.
            Environment.SetEnvironmentVariable("VELRETEC_DB", path);
            // The values are positional, so they follow the column order of schema.sql. The
            // depots' last value is 1 for the three shops and 0 for W01. Tests pass depot and
            // staff codes (S01, E01) but expect ids (d1, e1) in stored rows.
            Sql(@"insert into depot values ('d1', 'S01', '一店', 'm1', 1), ('d2', 'S02', '二店', 'm1', 1), ('d3', 'S03', '三店', 'm2', 1), ('w1', 'W01', '总仓', 'm1', 0);
                insert into employee values ('e1', 'E01', '张三', 'd1', 0), ('e2', 'E02', '李四', 'd1', 0);
                insert into style values ('st1', 'ST1', '衬衫'), ('st2', 'ST2', '长裤');
                insert into clothing values ('c1', 'SKU1', 'st1', null, null), ('c2', 'SKU2', 'st2', null, null);
                insert into stock values ('d1', 'c1', 10, 4), ('d2', 'c1', 5, 0), ('d1', 'c2', 7, 1);
                insert into viptype values ('t1', 'VIP', '普通卡', 'a', 'b', 'c', 'd'), ('t2', 'GOLD', '金卡', 'e', 'f', 'g', 'h');
                insert into skfs values ('k1', '现金'), ('k2', '储值支付'), ('k3', '储值抵扣');");
        }

        /// <summary>
        /// Newtonsoft writes null properties as JSON null, so optional arguments such as
        /// expvip_code are still sent.
        /// </summary>
        protected static CloudDataEntity Call(string api, object parameters) => ApiHost.Invoke(api, JsonConvert.SerializeObject(parameters));

        protected static CloudDataEntity AddVip(string vipcode, string mobtel, string expvip_code = null)
        {
            return Call("velretec.vip.add.vipadd", new { vipname = "会员" + vipcode, vipcode, mobtel, viptypeid = "t1", depotid = "S01", employeeid = "E01", expvip_code });
        }

        /// <summary>
        /// A failed call stops the test and shows the API's own message. Otherwise Data is parsed
        /// as JSON, so a returned bill number arrives as a JSON string token.
        /// </summary>
        protected static JToken Data(CloudDataEntity result)
        {
            Assert.True(result.Success, result.MessageInfo);
            return JToken.Parse(result.Data);
        }

        /// <summary>
        /// The check is a substring match, so only part of the message need be given.
        /// </summary>
        protected static void Fails(CloudDataEntity result, string message)
        {
            Assert.False(result.Success);
            Assert.Contains(message, result.MessageInfo);
        }

        /// <summary>
        /// The statement goes through DbBase.Execute, so an "exec NAME ..." text would be rewritten
        /// into an insert.
        /// </summary>
        protected static int Sql(string sql, object param = null)
        {
            using (var db = new DbBase()) return db.Execute(sql, param);
        }

        protected static T Scalar<T>(string sql, object param = null)
        {
            using (var db = new DbBase()) return db.Scalar<T>(sql, param);
        }

        public void Dispose()
        {
            // Pooled connections can keep the file open, so the pools are cleared before the
            // delete.
            SqliteConnection.ClearAllPools();
            File.Delete(path);
        }
    }
}
