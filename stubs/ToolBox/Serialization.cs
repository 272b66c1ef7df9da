// Replaces the maker's ToolBox library (not available): JSON through Newtonsoft.Json.
using System.Text;
using Newtonsoft.Json;

namespace ToolBox
{
    public static class Serialization
    {
        public static byte[] ToJson(object value)
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));
        }

        public static T FromJson<T>(byte[] data)
        {
            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(data));
        }
    }
}
