using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using System.Collections.Generic;
using System.Windows;
using Stealth.Models;

namespace Stealth.SimpleViews;


public partial class AddLanguages : MetroWindow
{
    public List<string> languages = new List<string>();
    public AddLanguages()
    {
        InitializeComponent();
    }

    private void Button_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Takes one language per line. Blank lines are skipped, and Trim also drops the '\r' left by
    /// Windows line breaks.
    /// </summary>
    private void Button_Click_1(object sender, RoutedEventArgs e)
    {
        foreach (string lang in inputTextBox.Text.Split('\n'))
        {
            if (!string.IsNullOrWhiteSpace(lang))
            {
                languages.Add(lang.Trim());
            }
        }

        LangManager.AddNewLangs(languages);

        this.Close();
    }

    /// <summary>
    /// Clears the language list and reports it, leaving the window open.
    /// </summary>
    private void Button_Click_2(object sender, RoutedEventArgs e)
    {
        LangManager.ResetLangs();

        string message = (string)Application.Current.FindResource("lang_add_your_languages_TheListOfLanguagesHasBeenCleared");
        _ = this.ShowMessageAsync("", message);
    }
}
