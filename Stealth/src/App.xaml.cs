using Stealth.Models;
using Stealth.ViewModels;
using Stealth.Views;
using System.Windows;

namespace Stealth
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Services.Create();
            // The settings apply their theme when first read; Global must exist by then.
            Global.SwitchSettings.SetSettings();
            // Applies the saved language.
            Services.Global.Language = Services.Global.Language;
            Services.Global.ProxyMod.Start();
            Services.Global.Show(new MainWindow(), new GlobalViewModel());
        }

        protected override void OnExit(ExitEventArgs e)
        {
            Services.Global?.ProxyMod.StopAsync().Wait(TimeSpan.FromSeconds(5));
            base.OnExit(e);
        }
    }
}
