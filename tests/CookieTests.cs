using System.Collections.Specialized;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using MasterDevs.ChromeDevTools.Protocol.Chrome.Network;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Stealth.Entities;
using Stealth.Enums;
using Stealth.Etc;
using Stealth.Helpers;
using Stealth.Models;
using Xunit;

namespace Tests;

/// <summary>
/// The cookie jobs and the profile's browser settings through Global.OpenProfile, with Debian's chromium standing in for the bundled
/// browser (.ci/run installs it).
/// </summary>
public class CookieTests
{
    static CookieTests()
    {
        var wrapper = Path.Combine(Helpers.TempFolder(), "chrome");
        File.WriteAllText(wrapper, "#!/bin/sh\nexec chromium --headless --no-sandbox --disable-gpu --no-first-run " +
            "--disable-background-networking --disable-component-update --disable-sync --password-store=basic \"$@\"\n");
        File.SetUnixFileMode(wrapper, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Config.BrowserPath = wrapper;
    }

    static async Task<Cookie[]> ImportThenExport(Func<ChromeInstance, Task<Shared.CallResult>> setCookies)
    {
        var global = Helpers.Global;
        var profile = new Profile { ProfilePath = Path.Combine(Helpers.TempFolder(), "profile") };

        Assert.True((await global.OpenProfile(profile, OpenProfileMode.CookiesImport)).Success);
        Assert.Equal(ProfileState.Opened, profile.ProfileState);
        var process = profile.ChromeInstance.ChromeProcess.Process;
        var set = await setCookies(profile.ChromeInstance);
        Assert.True(set.Success, set.Error?.Message);
        Assert.True((await profile.ChromeInstance.Close()).Success);
        Assert.True(process.HasExited);

        var export = await global.OpenProfile(profile, OpenProfileMode.CookiesExport);
        Assert.True(export.Success, export.Error?.Message);
        await profile.ChromeInstance.Close();
        return export.Data;
    }

    [Fact]
    public async Task NetscapeLines_GoInAndComeBackTheSame()
    {
        long expires = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds();
        var lines = new[]
        {
            $".example.com\tTRUE\t/\tFALSE\t{expires}\tsid\tabc123",
            $".example.org\tFALSE\t/app\tTRUE\t{expires + 1}\ttheme\tdark",
            $".shop.example.net\tFALSE\t/\tFALSE\t{expires + 2}\tcart\t3"
        };
        var collection = new StringCollection();
        collection.AddRange(lines);

        var cookies = await ImportThenExport(chrome => chrome.SetCookies(collection));

        var written = cookies.Select(c => new NetscapeCookieString
        {
            Domain = c.Domain, HTTPOnly = c.HttpOnly, Path = c.Path, Secure = c.Secure, Expires = c.Expires, Name = c.Name, Value = c.Value
        }.ToString(true));
        Assert.Equal(lines.OrderBy(l => l), written.OrderBy(l => l));
    }

    [Fact]
    public async Task StealthJson_GoesInAndComesBackEqual()
    {
        long expires = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds();
        var file = Path.Combine(Helpers.TempFolder(), "cookies.json");
        File.WriteAllText(file, $$"""
            [{"name":"sid","value":"abc123","domain":".example.com","path":"/","expires":{{expires}},"size":9,"httpOnly":true,
              "secure":true,"session":false,"sameSite":"Lax","sourceScheme":"Secure","sourcePort":443},
             {"name":"lang","value":"ru","domain":"www.example.org","path":"/","expires":{{expires}},"size":6,"httpOnly":false,
              "secure":false,"session":false,"sameSite":"Strict","sourceScheme":"NonSecure","sourcePort":80}]
            """);
        var cookies = ObjectHelper.InitObject<Cookie[]>(file);

        var back = await ImportThenExport(chrome => chrome.SetCookies(cookies));

        Assert.Equal(JsonConvert.SerializeObject(cookies.OrderBy(c => c.Name)), JsonConvert.SerializeObject(back.OrderBy(c => c.Name)));
    }

    [Fact]
    public async Task ProfileAcceptLanguagesAndTimeZone_ReachTheBrowsersPages()
    {
        var profile = new Profile
        {
            ProfilePath = Path.Combine(Helpers.TempFolder(), "profile"),
            AcceptLanguages = "de-DE,de;q=0.9,en;q=0.8",
            TimeZone = "Tokyo Standard Time"
        };
        Assert.True((await Helpers.Global.OpenProfile(profile, OpenProfileMode.CookiesImport)).Success);
        try
        {
            var seen = await EvaluateInPage(profile.ChromeInstance.ChromeProcess.Process,
                "JSON.stringify([navigator.languages, Intl.DateTimeFormat().resolvedOptions().timeZone])");
            Assert.Equal("""[["de-DE","de","en"],"Asia/Tokyo"]""", seen);
        }
        finally
        {
            await profile.ChromeInstance.Close();
        }
    }

    /// <summary>
    /// Evaluates a script in the browser's open page through its DevTools port, again while the
    /// newly started browser still navigates that page.
    /// </summary>
    static async Task<string> EvaluateInPage(Process browser, string expression)
    {
        var port = browser.StartInfo.ArgumentList.Single(a => a.StartsWith("--remote-debugging-port=")).Split('=')[1];
        using var http = new HttpClient(new HttpClientHandler { UseProxy = false });
        for (int attempt = 1; ; attempt++)
        {
            var page = JArray.Parse(await http.GetStringAsync($"http://127.0.0.1:{port}/json/list")).First(t => (string)t["type"] == "page");
            using var socket = new ClientWebSocket();
            await socket.ConnectAsync(new Uri((string)page["webSocketDebuggerUrl"]), default);
            var request = new JObject
            {
                ["id"] = 1, ["method"] = "Runtime.evaluate", ["params"] = new JObject { ["expression"] = expression, ["returnByValue"] = true }
            };
            await socket.SendAsync(Encoding.UTF8.GetBytes(request.ToString()), WebSocketMessageType.Text, true, default);
            var buffer = new byte[64 * 1024];
            var received = await socket.ReceiveAsync(buffer, default);
            var answer = JObject.Parse(Encoding.UTF8.GetString(buffer, 0, received.Count));
            if (answer["result"] != null || attempt == 20)
            {
                return (string)answer["result"]?["result"]?["value"] ?? answer.ToString();
            }
            await Task.Delay(250);
        }
    }
}
