using System.Resources;
using System.Windows;

namespace Stealth.Helpers
{
    /// <summary>
    /// Helper for localization
    /// </summary>
    class LocalizeHelper
    {
        public static string Get(string key)
        {
            // FindResource throws if the key is missing, and the cast throws if the resource is
            // not a string.
            return (string)Application.Current.FindResource(key);
        }

        public static string Get(string key, object data)
        {
            // The resource text is a composite format string: {0} receives data, and literal
            // braces must be doubled.
            return string.Format(Get(key), data);
        }
        public static string Get(string key, object data1, object data2)
        {
            return string.Format(Get(key), data1, data2);
        }
        public static string Get(string key, object data1, object data2, object data3)
        {
            return string.Format(Get(key), data1, data2, data3);
        }
    }
}
