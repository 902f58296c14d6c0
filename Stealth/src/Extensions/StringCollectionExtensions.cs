using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using CookiesManager;
using Shared;
using Shared.Models;
using Stealth.Helpers;

namespace Stealth.Extensions
{
    /// <summary>
    /// Extension for string collection
    /// </summary>
    public static class StringCollectionExtensions
    {
        /// <summary>
        /// Convert StringCollection to List of InstantCookie
        /// </summary>
        /// <param name="coll"></param>
        /// <returns></returns>
        public static CallResult<List<InstantCookie>> ToInstantCookiesList(this StringCollection coll)
        {
            var instantCookies = new List<InstantCookie>();
            var errorsList = new List<string>();
            foreach (string s in coll)
            {
                try
                {
                    // Fields are tab separated: domain, httpOnly, path, secure, expiration, name,
                    // value. Fewer than seven throws; extra fields are ignored.
                    string[] items = s.Split('\t');
                    // This format has no SameSite column, so the fixed -1 is passed. Every field
                    // is trimmed, so leading and trailing spaces in values are lost.
                    var iCookie = new InstantCookie
                    (
                        items[0].Trim(),
                        Convert.ToBoolean(items[1].Trim()),
                        items[2].Trim(),
                        Convert.ToBoolean(items[3].Trim()),
                        double.Parse(items[4].Trim()),
                        items[5].Trim(),
                        items[6].Trim(),
                        -1
                    );
                    instantCookies.Add(iCookie);
                }
                catch (Exception ex)
                {
                    string message = LocalizeHelper.Get("lang_message_FailedToConvertCookieString");
                    errorsList.Add($"{message} {s}{Environment.NewLine}{ex.Message}");
                }
            }
            // Data keeps every cookie that converted even when Error is set.
            var error = errorsList.Count > 0 ? new Error(string.Join(Environment.NewLine, errorsList)) : null;
            return new CallResult<List<InstantCookie>> { Data = instantCookies, Error = error };
        }
    }
}
