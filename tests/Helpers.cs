using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Stealth.Models;

namespace Tests;

static class Helpers
{
    static Helpers()
    {
        // The program reads and writes its data files in the working folder: give the tests a new
        // one, with the shipped timezones.json.
        var folder = TempFolder();
        File.Copy(Path.Combine(AppContext.BaseDirectory, "timezones.json"), Path.Combine(folder, "timezones.json"));
        Directory.SetCurrentDirectory(folder);
        Services.Create();
    }

    /// <summary>The program's Global, created once as App creates it.</summary>
    public static Global Global => Services.Global;

    public static string TempFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "stealth-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>An IP site on 127.0.0.1 that answers with the caller's address.</summary>
    public static async Task<WebApplication> StartEchoSite()
    {
        var app = WebApplication.CreateBuilder().Build();
        app.Urls.Add("http://127.0.0.1:0");
        app.MapGet("/", (HttpContext context) => context.Connection.RemoteIpAddress.ToString());
        await app.StartAsync();
        return app;
    }
}

/// <summary>
/// A plain HTTP forward proxy on 127.0.0.1 that connects onward from the given loopback address,
/// so that an IP site sees that address.
/// </summary>
sealed class ForwardProxy : IDisposable
{
    readonly TcpListener listener = new(IPAddress.Loopback, 0);

    public ForwardProxy(string outgoingAddress)
    {
        listener.Start();
        _ = AcceptAsync(IPAddress.Parse(outgoingAddress));
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    async Task AcceptAsync(IPAddress outgoing)
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync();
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            _ = ForwardAsync(client, outgoing);
        }
    }

    static async Task ForwardAsync(TcpClient client, IPAddress outgoing)
    {
        using (client)
        {
            var stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.ASCII);
            var target = new Uri((await reader.ReadLineAsync()).Split(' ')[1]);
            while (!string.IsNullOrEmpty(await reader.ReadLineAsync()))
            {
            }
            using var upstream = new TcpClient(new IPEndPoint(outgoing, 0));
            await upstream.ConnectAsync(target.Host, target.Port);
            var request = $"GET {target.PathAndQuery} HTTP/1.1\r\nHost: {target.Authority}\r\nConnection: close\r\n\r\n";
            await upstream.GetStream().WriteAsync(Encoding.ASCII.GetBytes(request));
            await upstream.GetStream().CopyToAsync(stream);
        }
    }

    public void Dispose() => listener.Stop();
}
