using Newtonsoft.Json;

namespace Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Deserialize object from json string
        /// </summary>
        public static T GetObjectFromJson<T>(this string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
