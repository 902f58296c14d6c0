namespace Stealth.Enums
{
    public enum ProfilerMode
    {
        Create,
        Edit
    }

    public enum CookieFormat
    {
        Netscape,
        Stealth
    }

    public enum CookiesImportMode
    {
        Add,
        Replace
    }

    public enum OpenProfileMode
    {
        Normal,
        CookiesImport,
        CookiesExport
    }
}
