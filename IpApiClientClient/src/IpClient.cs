/*
 * Looks up information about an IP address from the ip-api.com JSON endpoint, blocking until the
 * reply arrives. It wraps either the parsed IpInfo or the caught exception in a CallResult. One
 * HttpClient, created in the constructor, is reused for every lookup until Dispose releases it.
 */
using Shared;
using Shared.Models;
using System;
using System.Net.Http;
using Extensions;
using System.Threading;

namespace IpApiClient.Client
{
    public class IpClient : IDisposable
    {
        private readonly HttpClient httpClient;

        private const string baseUrl = "http://ip-api.com/json";

        public IpClient()
        {
            httpClient = new HttpClient
            {
                Timeout = new TimeSpan(0, 0, 0, 20),
            };
            httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
        }

        public CallResult<IpInfo> GetIpInfo(string ip)
        {
            System.Globalization.CultureInfo ci = Thread.CurrentThread.CurrentUICulture;
            // Replies come in Russian only when the UI culture is exactly ru-RU; any other
            // culture, including plain "ru", gets English.
            var lang = (ci.Name == "ru-RU") ? "ru" : "en";
            var requestUrl = "/" + ip + "?fields=66846719" + "&lang=" + lang;
            try
            {
                // Blocking on .Result means any failure, including the 20-second timeout, is
                // reported through the catch below.
                var response = httpClient.GetAsync(baseUrl + requestUrl).Result.Content.ReadAsStringAsync().Result;
                return new CallResult<IpInfo>
                {
                    Data = response.GetObjectFromJson<IpInfo>()
                };
            }
            catch (Exception ex)
            {
                return new CallResult<IpInfo>
                {
                    Error = new Error(ex)
                };
            }
        }

        public void Dispose()
        {
            try
            {
                // Exceptions thrown while disposing are swallowed, so Dispose itself does not
                // throw.
                httpClient.Dispose();
            }
            catch { }
            GC.SuppressFinalize(this);
        }
    }
}
