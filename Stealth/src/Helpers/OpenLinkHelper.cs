using System;
using System.Diagnostics;
using System.IO;
using Stealth.Models;

namespace Stealth.Helpers
{
    internal class OpenLinkHelper
    {
        public static void GoLink(string url)
        {
            //Try start url
            try
            {
                // UseShellExecute must be true for the shell to open a URL with its default
                // handler; without it the start fails.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                //Try start url with bundled browser
                try
                {
                    // This path is relative to the working directory. The url is not quoted, so a
                    // space in it splits it into several arguments.
                    Process.Start(new ProcessStartInfo(Directory.GetCurrentDirectory() + "\\chr\\chrome.exe", url));
                }
                catch (Exception e)
                {
                    Log.Write(e);
                }
            }
        }
    }
}
