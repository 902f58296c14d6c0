namespace Stealth.Enums
{
    public enum ProfilerMode
    {
        Create,
        Edit
    }

    /// <summary>
    /// Cookie file format. Netsсape is spelled with a Cyrillic 'с', as the code names it.
    /// </summary>
    public enum CookieFormat
    {
        Netsсape,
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
