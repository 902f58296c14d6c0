// Stand-in for the CookiesManager library (not its code): a cookie in Chromium's terms.
namespace CookiesManager
{
    public class InstantCookie
    {
        public InstantCookie(string domain, bool httpOnly, string path, bool secure, double expires, string name, string value, int sameSite)
        {
            Domain = domain;
            HttpOnly = httpOnly;
            Path = path;
            Secure = secure;
            Expires = expires;
            Name = name;
            Value = value;
            SameSite = sameSite;
        }

        public string Domain { get; }
        public bool HttpOnly { get; }
        public string Path { get; }
        public bool Secure { get; }
        public double Expires { get; }
        public string Name { get; }
        public string Value { get; }
        /// <summary>Chromium's numbering: -1 unspecified, 0 no_restriction, 1 lax, 2 strict.</summary>
        public int SameSite { get; }

        public static int ConvertSameSiteToInt(string sameSite) => sameSite switch
        {
            "no_restriction" => 0,
            "lax" => 1,
            "strict" => 2,
            _ => -1
        };
    }
}
