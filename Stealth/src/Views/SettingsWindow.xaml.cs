using MahApps.Metro.Controls;

namespace Stealth.Views
{
    /// <summary>
    /// The settings window, for SwitchSettingsViewModel
    /// </summary>
    public partial class SettingsWindow : MetroWindow
    {
        public SettingsWindow()
        {
            InitializeComponent();
        }
    }
}
