using Newtonsoft.Json;
using Stealth.Models;
using System;
using System.IO;

namespace Stealth.Helpers
{
    /// <summary>
    /// Helper to store objects as Json
    /// </summary>
    internal class ObjectHelper
    {
        /// <summary>
        /// Save obj to file
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="obj"></param>
        public static void SaveObject(string filePath, object obj)
        {
            //Try to save
            try
            {
                string jsonString = JsonConvert.SerializeObject(obj);
                // The whole file is replaced. Errors are only logged, and the caller is not told.
                File.WriteAllText(filePath, jsonString);
            }
            catch (Exception e)
            {
                Log.Write(e);
            }
        }
        /// <summary>
        /// Initialize object from file
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static T InitObject<T>(string filePath)
        {
            //Try to read and return
            try
            {
                // A missing file, unreadable file or invalid JSON all give default(T), which is
                // null for reference types.
                if (File.Exists(filePath))
                {
                    return JsonConvert.DeserializeObject<T>(File.ReadAllText(filePath));
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            return default;
        }
        /// <summary>
        /// Clone object
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static T CloneObject<T>(T obj)
        {
            // Deep copy through JSON keeps only what the serializer writes. Ignored or
            // unserializable members come back as defaults.
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(obj));
        }
    }
}
