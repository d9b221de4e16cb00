/*
 * Turns any object into JSON text and back into a given type, using Newtonsoft.Json's JsonConvert
 * with its default settings.
 */
using Newtonsoft.Json;

namespace Belsarel.VI.Core.Serialization
{
    public static class JsonSerializer
    {
        public static string ToJsonString(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public static T FromJsonString<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
