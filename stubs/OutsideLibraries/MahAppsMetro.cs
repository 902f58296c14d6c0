// Stand-in for the MahApps.Metro library (not its code): a plain window that takes the theme's
// colours, its border in the accent colour, and its message dialog.
using System.Threading.Tasks;
using System.Windows;

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
        public MetroWindow()
        {
            SetResourceReference(BackgroundProperty, "ThemeBackgroundBrush");
            SetResourceReference(ForegroundProperty, "ThemeForegroundBrush");
            SetResourceReference(BorderBrushProperty, "AccentBrush");
            BorderThickness = new Thickness(1);
        }
    }
}

namespace MahApps.Metro.Controls.Dialogs
{
    public interface IDialogCoordinator
    {
    }

    public class DialogCoordinator : IDialogCoordinator
    {
        public static readonly IDialogCoordinator Instance = new DialogCoordinator();
    }

    public static class DialogManager
    {
        /// <summary>
        /// Shows the message over the window.
        /// </summary>
        public static Task ShowMessageAsync(this MetroWindow window, string title, string message)
        {
            return window.Dispatcher.InvokeAsync(() => MessageBox.Show(window, message, title)).Task;
        }
    }
}
