using System.IO;

namespace Stealth.Models
{
    public static class Config
    {
        public const string AppName = "Stealth";
        /// <summary>
        /// The account server's endpoints. That server is not part of this build: nothing calls it.
        /// </summary>
        public static string apiEndpoint = "https://api.stealth.invalid/";
        public static string altApiEndpoint = "https://alt-api.stealth.invalid/";
        /// <summary>
        /// The bundled browser, chr\chrome.exe beside the program.
        /// </summary>
        public static string BrowserPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "chr", "chrome.exe");
    }
}
