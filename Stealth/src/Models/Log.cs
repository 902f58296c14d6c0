using System.IO;

namespace Stealth.Models
{
    /// <summary>
    /// Appends to log.txt in the working folder while the IsLogErrors setting is on.
    /// </summary>
    public static class Log
    {
        const string LogPath = "log.txt";
        static readonly object sync = new object();

        public static void Write(Exception ex) => Write(ex.ToString());

        public static void Write(string message, Exception ex) => Write(message + Environment.NewLine + ex);

        public static void Trace(string message) => Write("Trace: " + message);

        public static void Write(string message)
        {
            try
            {
                if (!Properties.Settings.Default.IsLogErrors)
                {
                    return;
                }
                lock (sync)
                {
                    File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
                }
            }
            catch
            {
                // The log must never break the caller.
            }
        }
    }
}
