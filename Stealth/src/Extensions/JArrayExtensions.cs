using System;
using System.Collections.Generic;
using System.Linq;
using CookiesManager;
using Newtonsoft.Json.Linq;
using Shared;
using Shared.Models;
using Stealth.Helpers;

namespace Stealth.Extensions
{
    /// <summary>
    /// Extension to JArray
    /// </summary>
    public static class JArrayExtensions
    {
        /// <summary>
        /// Convert JArray to List of InstantCookie
        /// </summary>
        /// <param name="jArray"></param>
        /// <returns></returns>
        public static CallResult<List<InstantCookie>> ToInstantCookiesList(this JArray jArray)
        {
            var instantCookies = new List<InstantCookie>();
            var errorsList = new List<string>();
            // Cast throws for a non-object element outside the per-item try, so the whole call
            // fails.
            foreach (JObject obj in jArray.Cast<JObject>())
            {
                try
                {
                    // A missing expirationDate becomes 0.
                    var expirationDate = obj["expirationDate"] == null ? 0 : double.Parse(obj["expirationDate"]?.ToString());
                    // domain, httpOnly, path, secure, name, value and sameSite are required. A
                    // missing one throws, and only that cookie is skipped with an error line.
                    var iCookie = new InstantCookie
                    (
                        obj["domain"].ToString(),
                        Convert.ToBoolean(obj["httpOnly"].ToString()),
                        obj["path"].ToString(),
                        Convert.ToBoolean(obj["secure"].ToString()),
                        expirationDate,
                        obj["name"].ToString(),
                        obj["value"].ToString(),
                        InstantCookie.ConvertSameSiteToInt(obj["sameSite"].ToString())
                    );
                    instantCookies.Add(iCookie);
                }
                catch (Exception ex)
                {
                    string message = LocalizeHelper.Get("lang_message_FailedToConvertCookieObject");
                    errorsList.Add($"{message} {obj}{Environment.NewLine}{ex.Message}");
                }
            }
            // Data keeps every cookie that converted even when Error is set, so callers must check
            // both.
            var error = errorsList.Count > 0 ? new Error(string.Join(Environment.NewLine, errorsList)) : null;
            return new CallResult<List<InstantCookie>> { Data = instantCookies, Error = error };
        }
    }
}
