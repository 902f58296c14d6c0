using MahApps.Metro.Controls;

namespace Stealth.Views
{
    /// <summary>
    /// The main window, for GlobalViewModel
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
