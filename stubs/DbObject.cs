// Stand-in for the platform's DbObject, DbArray and DbPageTable: a record (or the request's
// parameters) as values by name, a list of records, and one page of a paged query.
using System.Globalization;

namespace Cloud.Public
{
    public class DbObject : Dictionary<string, object>
    {
        public DbObject() : base(StringComparer.OrdinalIgnoreCase) { }

        public object GetValue(string key) => TryGetValue(key, out var v) ? v : null;

        public void Set(string key, object value) => this[key] = value;

        public string GetString(string key) => GetValue(key) is object v ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;

        public int GetInt32(string key) => Convert.ToInt32(GetDecimal(key));

        public decimal GetDecimal(string key)
        {
            var v = GetValue(key);
            if (v is bool b) return b ? 1 : 0;
            if (v == null || v is string s && string.IsNullOrWhiteSpace(s)) return 0;
            return Convert.ToDecimal(v, CultureInfo.InvariantCulture);
        }

        public bool GetBoolean(string key)
        {
            var v = GetValue(key);
            if (v is bool b) return b;
            if (v is string s && bool.TryParse(s, out b)) return b;
            return GetDecimal(key) != 0;
        }

        public DateTime GetDateTime(string key)
        {
            var v = GetValue(key);
            if (v is DateTime d) return d;
            return v == null ? DateTime.MinValue : DateTime.Parse(Convert.ToString(v, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }
    }

    public class DbArray : List<DbObject> { }

    public class DbPageTable
    {
        public int PageIndex { get; set; } = 1;
        public int PageSize { get; set; } = 20;
        public int RecordCount { get; set; }
        public DbArray Data { get; set; } = new DbArray();
    }
}
