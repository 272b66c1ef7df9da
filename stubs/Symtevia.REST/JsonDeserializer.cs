// Replaces the maker's Symtevia.REST library (not available): JSON bodies through Newtonsoft.Json.
using Newtonsoft.Json;

namespace Symtevia.REST.Deserialize
{
    public class JsonDeserializer
    {
        public T Deserialize<T>(string content)
        {
            return JsonConvert.DeserializeObject<T>(content);
        }
    }
}
