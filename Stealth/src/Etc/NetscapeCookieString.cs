namespace Stealth.Etc
{
    /// <summary>
    /// One cookie line of the Netscape-style text format, in the columns that
    /// StringCollectionExtensions reads: domain, httpOnly, path, secure, expires, name, value.
    /// </summary>
    public class NetscapeCookieString
    {
        public string Domain { get; set; }
        public bool HTTPOnly { get; set; }
        public string Path { get; set; }
        public bool Secure { get; set; }
        public double Expires { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }

        /// <summary>
        /// Tab-separated line; Expires as a whole number when isExpiresInt is set.
        /// </summary>
        public string ToString(bool isExpiresInt)
        {
            string expires = isExpiresInt ? ((long)Expires).ToString() : Expires.ToString();
            return string.Join("\t", Domain, HTTPOnly.ToString().ToUpper(), Path, Secure.ToString().ToUpper(), expires, Name, Value);
        }
    }
}
