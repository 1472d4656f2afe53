// Stand-in for the platform's dispatcher: an API name and JSON parameters in, the [ApiAttr] method
// of a class in the Backend assembly called with its context set, the result entity out.
using System.Reflection;
using Cloud.Public.Entity;
using Cloud.Public.Entity.system;
using Newtonsoft.Json;

namespace Cloud.Public.Domain
{
    public static class ApiHost
    {
        public static CloudDataEntity Invoke(string api, string json)
        {
            try
            {
                var request = JsonHelper.JsonToDbObject(string.IsNullOrWhiteSpace(json) ? "{}" : json);
                var method = Assembly.Load("Backend").GetExportedTypes()
                    .Where(t => t.IsSubclassOf(typeof(BaseBusiness)))
                    .SelectMany(t => t.GetMethods())
                    .FirstOrDefault(m => m.GetCustomAttribute<ApiAttr>()?.api == api);
                if (method == null) return new CloudDataEntity { MessageInfo = "接口不存在:" + api };
                var business = (BaseBusiness)Activator.CreateInstance(method.DeclaringType);
                business.self = new ApiContext(request);
                return (CloudDataEntity)method.Invoke(business, null);
            }
            catch (Exception ex)
            {
                var inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                return new CloudDataEntity { Success = false, MessageInfo = inner.Message };
            }
        }

        public static string Call(string api, string json) => JsonConvert.SerializeObject(Invoke(api, json));
    }
}
