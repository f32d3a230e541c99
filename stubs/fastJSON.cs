// Stand-in for the fastJSON library's JSON class (no registry here serves it): the members that
// PeerSwapService calls, handing the work on to the Newtonsoft.Json package.
using Newtonsoft.Json;

namespace fastJSON
{
    public class JSON
    {
        public static readonly JSON Instance = new JSON();

        public string ToJSON(object obj, bool enableSerializerExtensions)
        {
            return JsonConvert.SerializeObject(obj);
        }

        public T ToObject<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
