// Stand-in for ControlzEx's theme manager (not its code): each theme is a base ("Light" or "Dark")
// with an accent colour, applied as brushes in the application's resources.
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ControlzEx.Theming
{
    public class Theme
    {
        public string BaseColorScheme { get; set; }
        public string ColorScheme { get; set; }
    }

    public class ThemeManager
    {
        static readonly Dictionary<string, string> Accents = new()
        {
            ["Blue"] = "#FF1585B5", ["Green"] = "#FF60A917", ["Red"] = "#FFE51400", ["Orange"] = "#FFFA6800",
            ["Purple"] = "#FF6459DF", ["Teal"] = "#FF00ABA9", ["Steel"] = "#FF647687"
        };

        public static ThemeManager Current { get; } = new ThemeManager();

        public IEnumerable<Theme> Themes => new[] { "Light", "Dark" }
            .SelectMany(b => Accents.Keys.Select(c => new Theme { BaseColorScheme = b, ColorScheme = c }));

        /// <summary>
        /// Applies a theme named "Base.Accent", e.g. "Dark.Blue".
        /// </summary>
        public void ChangeTheme(Application app, string themeName, bool highContrast)
        {
            var parts = themeName.Split('.');
            bool dark = parts[0] == "Dark";
            app.Resources["ThemeBackgroundBrush"] = new SolidColorBrush(dark ? Color.FromRgb(0x25, 0x25, 0x25) : Colors.White);
            app.Resources["ThemeForegroundBrush"] = new SolidColorBrush(dark ? Colors.White : Colors.Black);
            app.Resources["AccentBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Accents[parts[1]]));
        }
    }
}
