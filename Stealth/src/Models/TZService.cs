using Newtonsoft.Json.Linq;
using Shared.Models;
using Stealth.Helpers;
using System.Collections.Generic;
using System.IO;

namespace Stealth.Models
{
    /// <summary>
    /// Timezone offsets service
    /// </summary>
    static class TZService
    {
        /// <summary>
        /// Static initializer
        /// </summary>
        static TZService()
        {
            //Check if file exists
            if (!File.Exists("timezones.json"))
            {
                // A missing file leaves TZs empty instead of throwing. The static constructor runs
                // once, so adding the file later needs a restart.
                Log.Write(LocalizeHelper.Get("lang_message_FileTimezonesNotFound"));
                return;
            }
            using (StreamReader reader = new StreamReader("timezones.json"))
            {
                // Invalid JSON or an item without a "utc" array throws here. Every later use of
                // TZService then throws TypeInitializationException.
                var array = JArray.Parse(reader.ReadToEnd());
                foreach (var item in array)
                {
                    string value = item.Value<string>("value");
                    string abbr = item.Value<string>("abbr");
                    double offset = item.Value<double>("offset");
                    string isDST = item.Value<string>("isdst");
                    string text = item.Value<string>("text");
                    var utcFromFile = item["utc"];
                    List<string> utc = new List<string>();
                    foreach (var utcItem in utcFromFile)
                    {
                        utc.Add(utcItem.Value<string>());
                    }
                    TZ tz = new TZ()
                    {
                        Value = value,
                        Abbr = abbr,
                        Offset = offset,
                        IsDST = isDST,
                        Text = text,
                        UTC = utc
                    };
                    TZs.Add(tz);
                }
            }
        }
        /// <summary>
        /// TZ list
        /// </summary>
        public static List<TZ> TZs { get; set; } = new List<TZ>();
    }
}
