using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;

namespace Stealth.Views
{
    /// <summary>
    /// The create/edit profile window, for ProfileEditorViewModel
    /// </summary>
    public partial class ProfileEditor : MetroWindow
    {
        public IDialogCoordinator dialogCoordinator = DialogCoordinator.Instance;

        public ProfileEditor()
        {
            InitializeComponent();
        }
    }
}
