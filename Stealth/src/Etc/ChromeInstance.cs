using CookiesManager;
using MasterDevs.ChromeDevTools.Protocol.Chrome.Network;
using Newtonsoft.Json.Linq;
using Shared;
using Stealth.Entities;
using Stealth.Extensions;
using Stealth.Helpers;
using Stealth.Models;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;

namespace Stealth.Etc
{
    /// <summary>
    /// The browser process of a profile
    /// </summary>
    public class ChromeProcess
    {
        public ChromeProcess(Process process)
        {
            Process = process;
        }

        public Process Process { get; }
    }

    /// <summary>
    /// A running bundled browser, driven through the DevTools protocol on its browser target.
    /// </summary>
    public class ChromeInstance
    {
        static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(30);
        readonly string webSocketUrl;
        int lastId;

        ChromeInstance(ChromeProcess chromeProcess, string webSocketUrl)
        {
            ChromeProcess = chromeProcess;
            this.webSocketUrl = webSocketUrl;
        }

        public ChromeProcess ChromeProcess { get; }

        /// <summary>
        /// Starts the browser on the profile's folder with a DevTools port, and the profile's proxy,
        /// language, accept-languages and time zone where set, and waits until DevTools answers.
        /// </summary>
        public static async Task<ChromeInstance> Start(Profile profile)
        {
            int port = PortFinder.GetFreeTcpPort();
            var startInfo = new ProcessStartInfo(Config.BrowserPath) { UseShellExecute = false };
            startInfo.ArgumentList.Add($"--user-data-dir={profile.ProfilePath}");
            startInfo.ArgumentList.Add($"--remote-debugging-port={port}");
            if (profile.Proxy != null)
            {
                string scheme = profile.Proxy.ProxyProtocol.ToString().ToLower();
                startInfo.ArgumentList.Add($"--proxy-server={scheme}://{profile.Proxy.Host}:{profile.Proxy.Port}");
            }
            if (!string.IsNullOrEmpty(profile.Localization))
            {
                startInfo.ArgumentList.Add($"--lang={profile.Localization}");
            }
            if (!string.IsNullOrEmpty(profile.AcceptLanguages))
            {
                // The browser takes the languages without their q-values and weighs them itself.
                startInfo.ArgumentList.Add($"--accept-lang={string.Join(",", profile.AcceptLanguages.Split(',').Select(l => l.Split(';')[0].Trim()))}");
            }
            var timeZone = TZService.TZs.FirstOrDefault(tz => tz.Value == profile.TimeZone);
            if (timeZone?.UTC.Count > 0)
            {
                startInfo.Environment["TZ"] = timeZone.UTC[0];
            }
            var process = Process.Start(startInfo);
            try
            {
                using var http = new HttpClient(new HttpClientHandler { UseProxy = false });
                var stopwatch = Stopwatch.StartNew();
                while (true)
                {
                    try
                    {
                        var version = JObject.Parse(await http.GetStringAsync($"http://127.0.0.1:{port}/json/version"));
                        return new ChromeInstance(new ChromeProcess(process), (string)version["webSocketDebuggerUrl"]);
                    }
                    catch (HttpRequestException) when (!process.HasExited && stopwatch.Elapsed < StartTimeout)
                    {
                        await Task.Delay(200);
                    }
                }
            }
            catch
            {
                if (!process.HasExited)
                {
                    process.Kill(true);
                }
                throw;
            }
        }

        /// <summary>
        /// All of the browser's cookies
        /// </summary>
        public async Task<Cookie[]> GetCookies()
        {
            var result = await Send("Storage.getCookies", new JObject());
            return result["cookies"].ToObject<Cookie[]>();
        }

        /// <summary>
        /// Sets the cookies that convert and returns the conversion error, if any.
        /// </summary>
        public async Task<CallResult> SetCookies(StringCollection cookies)
        {
            var conversion = cookies.ToInstantCookiesList();
            var call = await SetCookies(conversion.Data.Select(ToCookieParam));
            return new CallResult { Error = call.Error ?? conversion.Error };
        }

        public Task<CallResult> SetCookies(Cookie[] cookies)
        {
            return SetCookies(cookies.Select(ToCookieParam));
        }

        /// <summary>
        /// Closes the browser, and kills it when it does not exit in time.
        /// </summary>
        public async Task<CallResult> Close()
        {
            var process = ChromeProcess.Process;
            try
            {
                try
                {
                    await Send("Browser.close", new JObject());
                }
                catch (WebSocketException)
                {
                    // The browser may drop the connection before it answers.
                }
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                try
                {
                    await process.WaitForExitAsync(timeout.Token);
                }
                catch (OperationCanceledException)
                {
                    process.Kill(true);
                }
                return new CallResult();
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                return new CallResult { Error = new Error(ex) };
            }
        }

        async Task<CallResult> SetCookies(IEnumerable<JObject> cookies)
        {
            try
            {
                await Send("Storage.setCookies", new JObject { ["cookies"] = new JArray(cookies) });
                return new CallResult();
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                return new CallResult { Error = new Error(ex) };
            }
        }

        /// <summary>
        /// A cookie as Storage.setCookies takes it; a session cookie goes without expiry.
        /// </summary>
        static JObject ToCookieParam(Cookie cookie)
        {
            var param = JObject.FromObject(cookie);
            param.Remove("size");
            param.Remove("session");
            if (cookie.Session || cookie.Expires <= 0)
            {
                param.Remove("expires");
            }
            if (cookie.SourcePort <= 0)
            {
                param.Remove("sourcePort");
            }
            foreach (var name in new[] { "sameSite", "sourceScheme" })
            {
                if (string.IsNullOrEmpty((string)param[name]))
                {
                    param.Remove(name);
                }
            }
            return param;
        }

        static JObject ToCookieParam(InstantCookie cookie)
        {
            string[] sameSite = { "None", "Lax", "Strict" };
            return ToCookieParam(new Cookie
            {
                Domain = cookie.Domain,
                HttpOnly = cookie.HttpOnly,
                Path = cookie.Path,
                Secure = cookie.Secure,
                Expires = cookie.Expires,
                Name = cookie.Name,
                Value = cookie.Value,
                SameSite = cookie.SameSite >= 0 && cookie.SameSite < sameSite.Length ? sameSite[cookie.SameSite] : null
            });
        }

        /// <summary>
        /// Sends one DevTools command to the browser target and returns its result.
        /// </summary>
        async Task<JToken> Send(string method, JObject parameters)
        {
            using var socket = new ClientWebSocket();
            await socket.ConnectAsync(new Uri(webSocketUrl), CancellationToken.None);
            int id = Interlocked.Increment(ref lastId);
            var request = new JObject { ["id"] = id, ["method"] = method, ["params"] = parameters };
            await socket.SendAsync(Encoding.UTF8.GetBytes(request.ToString()), WebSocketMessageType.Text, true, CancellationToken.None);
            var buffer = new byte[64 * 1024];
            while (true)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult received;
                do
                {
                    received = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (received.MessageType == WebSocketMessageType.Close)
                    {
                        throw new WebSocketException("DevTools closed the connection");
                    }
                    message.Write(buffer, 0, received.Count);
                }
                while (!received.EndOfMessage);
                var answer = JObject.Parse(Encoding.UTF8.GetString(message.ToArray()));
                if ((int?)answer["id"] != id)
                {
                    continue;
                }
                if (answer["error"] != null)
                {
                    throw new InvalidOperationException($"{method}: {answer["error"]["message"]}");
                }
                return answer["result"];
            }
        }
    }
}
