// Stand-in for MasterDevs.ChromeDevTools (not its code): the DevTools protocol's Network.Cookie as
// a plain class that reads and writes that JSON.
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace MasterDevs.ChromeDevTools.Protocol.Chrome.Network
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class Cookie
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string Domain { get; set; }
        public string Path { get; set; }
        public double Expires { get; set; }
        public long Size { get; set; }
        public bool HttpOnly { get; set; }
        public bool Secure { get; set; }
        public bool Session { get; set; }
        public string SameSite { get; set; }
        public string SourceScheme { get; set; }
        public long SourcePort { get; set; }
    }
}
