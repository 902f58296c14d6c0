using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;

namespace Stealth.Views
{
    /// <summary>
    /// The import window, for ImportProfileViewModel
    /// </summary>
    public partial class ImportProfile : MetroWindow
    {
        public IDialogCoordinator dialogCoordinator = DialogCoordinator.Instance;

        public ImportProfile()
        {
            InitializeComponent();
        }
    }
}
