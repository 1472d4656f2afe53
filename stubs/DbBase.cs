// Stand-in for the platform's DbBase (SQL Server): a SQLite database through Dapper. The file is
// VELRETEC_DB (default backend.db); an empty database gets its tables from schema.sql.
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.Data.Sqlite;

namespace Cloud.Public
{
    public class DbBase : IDisposable
    {
        private readonly SqliteConnection conn;
        private SqliteTransaction tran;

        public DbBase()
        {
            conn = new SqliteConnection("Data Source=" + (Environment.GetEnvironmentVariable("VELRETEC_DB") ?? "backend.db"));
            conn.Open();
            if (conn.ExecuteScalar<long>("select count(*) from sqlite_master where type = 'table'") == 0)
            {
                conn.Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")));
            }
        }

        public void BeginTransaction() => tran = conn.BeginTransaction();

        public void Commit() { tran?.Commit(); tran = null; }

        public void Rollback() { tran?.Rollback(); tran = null; }

        /// <summary>Runs a command; a T-SQL "exec NAME @a, @b;" becomes "insert into NAME values (@a, @b);".</summary>
        public int Execute(string sql, object param = null)
        {
            var m = Regex.Match(sql, @"^\s*exec\s+(\w+)\s*(.*?);?\s*$", RegexOptions.IgnoreCase);
            if (m.Success) sql = "insert into " + m.Groups[1].Value + " values (" + m.Groups[2].Value + ");";
            return conn.Execute(sql, param, tran);
        }

        public T Scalar<T>(string sql, object param = null) => conn.ExecuteScalar<T>(sql, param, tran);

        public DbArray Query(string sql, object param = null)
        {
            var rows = new DbArray();
            foreach (IDictionary<string, object> row in conn.Query(sql, param, tran))
            {
                var obj = new DbObject();
                foreach (var kv in row) obj[kv.Key] = kv.Value;
                rows.Add(obj);
            }
            return rows;
        }

        /// <summary>The first row, or null.</summary>
        public DbObject QueryOne(string sql, object param = null) => Query(sql, param).FirstOrDefault();

        /// <summary>Inserts a row built from the model's properties, values as parameters.</summary>
        public int Insert(string table, object model)
        {
            var p = Params(model, "");
            return conn.Execute("insert into " + table + " (" + string.Join(", ", p.ParameterNames) + ") values ("
                + string.Join(", ", p.ParameterNames.Select(n => "@" + n)) + ")", p, tran);
        }

        /// <summary>Updates the rows matching every property of where with the properties of set.</summary>
        public int Update(string table, object set, object where)
        {
            var s = Params(set, "");
            var w = Params(where, "w_");
            var sql = "update " + table + " set " + string.Join(", ", s.ParameterNames.Select(n => n + " = @" + n))
                + " where " + string.Join(" and ", w.ParameterNames.Select(n => n.Substring(2) + " = @" + n));
            s.AddDynamicParams(w);
            return conn.Execute(sql, s, tran);
        }

        private static DynamicParameters Params(object model, string prefix)
        {
            var p = new DynamicParameters();
            foreach (var prop in model.GetType().GetProperties())
            {
                var v = prop.GetValue(model);
                p.Add(prefix + prop.Name, v is Enum ? Convert.ToInt32(v) : v);
            }
            return p;
        }

        public void Dispose()
        {
            Rollback();
            conn.Dispose();
        }
    }
}
