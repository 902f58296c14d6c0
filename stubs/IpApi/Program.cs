// Stand-in for the ip-api.com service (not its code): answers GET /json/{ip}?fields=..&lang=..
// from ranges.json, a data file of address ranges, in English, with every field whatever
// "fields" asks. Start: dotnet run --project stubs/IpApi -- --urls http://127.0.0.1:5080
using System.Net;
using System.Text.Json.Nodes;

IpApiStandIn.IpApiServer.Build(args).Run();

namespace IpApiStandIn
{
    public static class IpApiServer
    {
        static readonly IPNetwork[] PrivateRanges =
            { IPNetwork.Parse("10.0.0.0/8"), IPNetwork.Parse("172.16.0.0/12"), IPNetwork.Parse("192.168.0.0/16"), IPNetwork.Parse("fc00::/7") };

        static readonly IPNetwork[] ReservedRanges =
        {
            IPNetwork.Parse("0.0.0.0/8"), IPNetwork.Parse("127.0.0.0/8"), IPNetwork.Parse("169.254.0.0/16"), IPNetwork.Parse("100.64.0.0/10"),
            IPNetwork.Parse("224.0.0.0/4"), IPNetwork.Parse("240.0.0.0/4"), IPNetwork.Parse("::1/128"), IPNetwork.Parse("fe80::/10")
        };

        /// <summary>
        /// Builds the server; args take the usual host options such as --urls.
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var ranges = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ranges.json"))).AsArray();
            app.MapGet("/json/{query}", (string query) => Results.Text(Lookup(ranges, query).ToJsonString(), "application/json"));
            return app;
        }

        static JsonObject Lookup(JsonArray ranges, string query)
        {
            // A bare integer or a short dotted form parses as IPv4, but the service refuses it.
            if (!IPAddress.TryParse(query, out var ip) || (!query.Contains(':') && query.Split('.').Length != 4))
                return Fail("invalid query", query);
            if (PrivateRanges.Any(r => r.Contains(ip)))
                return Fail("private range", query);
            if (ReservedRanges.Any(r => r.Contains(ip)))
                return Fail("reserved range", query);
            var range = ranges.FirstOrDefault(r => IPNetwork.Parse((string)r["network"]).Contains(ip));
            if (range == null)
                return Fail("not in the stand-in's ranges.json", query);
            var answer = new JsonObject { ["status"] = "success" };
            foreach (var field in range.AsObject().Where(f => f.Key != "network"))
                answer[field.Key] = field.Value?.DeepClone();
            answer["query"] = query;
            return answer;
        }

        static JsonObject Fail(string message, string query) =>
            new JsonObject { ["status"] = "fail", ["message"] = message, ["query"] = query };
    }
}
