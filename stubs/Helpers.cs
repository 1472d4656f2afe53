// Stand-in for the platform's helpers: the ApiAttr marker, parameter checks (DAHelp), JSON
// conversion (JsonHelper, Newtonsoft.Json) and the document log (LogHelper2, a row in sys_log).
using Cloud.Public.Entity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cloud.Public
{
    /// <summary>Names an API class ("V+…") or an API method (api name and title).</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class ApiAttr : Attribute
    {
        public string api { get; set; }
        public string name { get; set; }

        public ApiAttr() { }
        public ApiAttr(string name) { this.name = name; }
        public ApiAttr(string api, string name) { this.api = api; this.name = name; }
    }

    public static class DAHelp
    {
        public static void CheckDbObjectContainsKey(DbObject obj, string[] keys)
        {
            foreach (var key in keys)
            {
                if (obj == null || !obj.ContainsKey(key)) throw new ResultException("缺少参数:" + key, 300);
            }
        }

        public static void CheckContainsPram(DbArray rows, string[] keys)
        {
            foreach (var row in rows) CheckDbObjectContainsKey(row, keys);
        }
    }

    public static class JsonHelper
    {
        private static readonly JsonSerializerSettings Reading = new JsonSerializerSettings
        {
            DateParseHandling = DateParseHandling.None,
            FloatParseHandling = FloatParseHandling.Decimal
        };

        public static string ModelToJson(object model) => JsonConvert.SerializeObject(model);

        /// <summary>A JSON object as a DbObject: plain values as they are, a nested array or object as its JSON text.</summary>
        public static DbObject JsonToDbObject(string json)
        {
            var obj = new DbObject();
            foreach (var prop in JsonConvert.DeserializeObject<JObject>(json, Reading))
            {
                obj[prop.Key] = prop.Value is JValue v ? v.Value : prop.Value.ToString(Formatting.None);
            }
            return obj;
        }

        public static DbArray JsonToDbArray(string json)
        {
            var rows = new DbArray();
            foreach (var item in JsonConvert.DeserializeObject<JArray>(json, Reading))
            {
                rows.Add(JsonToDbObject(item.ToString(Formatting.None)));
            }
            return rows;
        }
    }

    public static class LogHelper2
    {
        public static void Add(string userName, string menuId, EnumLogType2 type, string formId, string formCode, DateTime date, string content, string remark)
        {
            using (var db = new DbBase())
            {
                db.Insert("sys_log", new { user_name = userName, menu_id = menuId, log_type = type, form_id = formId, form_code = formCode, log_date = date, content, remark });
            }
        }
    }
}
