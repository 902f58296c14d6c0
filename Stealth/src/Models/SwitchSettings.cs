using ControlzEx.Theming;
using Stealth.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Forms;

namespace Stealth.Models
{
    /// <summary>
    /// Settings described in this class is saved to file, and preserved on restart
    /// </summary>
    public class SwitchSettings : EasyMvvm.Core.BaseModel
    {
        /// <summary>
        /// Fields are loaded from Properties.Settings in the constructor. Property setters save
        /// immediately, so loading writes to fields to avoid saving back what was just read.
        /// </summary>
        private string profilesFolderPath;
        private bool isLogErrors;
        private string lightOrDark;
        private string selectedTheme;
        private bool isNeedHideUsedProxy;
        private ObservableCollection<string> hints;

        /// <summary>
        /// Path to default folder, used for profiles
        /// </summary>
        public string ProfilesFolderPath
        {
            get { return profilesFolderPath; }
            set
            {
                // Every assignment saves the whole user settings file and notifies, even when the
                // value has not changed.
                profilesFolderPath = value;
                Properties.Settings.Default.ProfilesFolderPath = value;
                Properties.Settings.Default.Save();
                OnPropertyChanged(nameof(ProfilesFolderPath));
            }
        }
        /// <summary>
        /// Allow save log to file
        /// </summary>
        public bool IsLogErrors
        {
            get { return isLogErrors; }
            set
            {
                isLogErrors = value;
                Properties.Settings.Default.IsLogErrors = value;
                Properties.Settings.Default.Save();
                OnPropertyChanged(nameof(IsLogErrors));
            }
        }

        /// <summary>
        /// Theme
        /// </summary>
        public string LightOrDark
        {
            get
            {
                // A null or empty stored value falls back to "Light", so AdditionalColor and
                // SetSettings always get a base scheme name.
                if (!string.IsNullOrEmpty(lightOrDark))
                {
                    return lightOrDark;
                }
                return "Light";
            }
            set
            {
                lightOrDark = value;
                UpdateSettings();
                OnPropertyChanged(nameof(LightOrDark));
                // AdditionalColor has no setter and is derived from LightOrDark, so its change
                // must be raised here.
                OnPropertyChanged(nameof(AdditionalColor));
            }
        }
        /// <summary>
        /// Additional color for LightOrDark
        /// </summary>
        public string AdditionalColor { get { return LightOrDark == "Light" ? "#FFE5E5E5" : "#FF313131"; } }
        /// <summary>
        /// Current theme name
        /// </summary>
        public string SelectedTheme
        {
            get { return selectedTheme; }
            set
            {
                selectedTheme = value;
                UpdateSettings();
                OnPropertyChanged(nameof(SelectedTheme));
            }
        }
        /// <summary>
        /// Current themes List
        /// </summary>
        public List<string> Themes { get; set; } = new List<string>();
        /// <summary>
        /// Return singleton
        /// </summary>
        /// <returns></returns>
        public static SwitchSettings GetInstance()
        {
            // The static field initializer creates the instance. The constructor is still public,
            // so any extra instance also reads and applies the saved settings.
            return instance;
        }
        /// <summary>
        /// Is need to hide used proxy
        /// </summary>
        public bool IsNeedHideUsedProxy 
        { 
            get => isNeedHideUsedProxy;
            set
            {
                isNeedHideUsedProxy = value;
                Properties.Settings.Default.IsNeedHideUsedProxy = value;
                Properties.Settings.Default.Save();
                OnPropertyChanged(nameof(IsNeedHideUsedProxy));
            }
        }
        /// <summary>
        /// Hints collection
        /// </summary>
        public ObservableCollection<string> Hints
        {
            get => hints;
            set
            {
                hints = value;
                OnPropertyChanged(nameof(Hints));
            }
        }
        /// <summary>
        /// Singleton instance
        /// </summary>
        private static readonly SwitchSettings instance = new SwitchSettings();
        /// <summary>
        /// Initialize themes, read from settings
        /// </summary>
        public SwitchSettings()
        {
            // Only color scheme names from Light base themes are kept. SetSettings pairs the same
            // name with either base, e.g. "Dark" + "Blue" gives "Dark.Blue".
            ThemeManager.Current.Themes.Where(t => t.BaseColorScheme == "Light").Select(t => t.ColorScheme).ToList().ForEach(t => Themes.Add(t));

            lightOrDark = Properties.Settings.Default.LightOrDark;
            // An empty stored theme picks the first listed scheme. Themes[0] throws if
            // ThemeManager has no Light themes.
            selectedTheme = string.IsNullOrEmpty(Properties.Settings.Default.Theme) ? Themes[0] : Properties.Settings.Default.Theme;

            profilesFolderPath = Properties.Settings.Default.ProfilesFolderPath;
            isLogErrors = Properties.Settings.Default.IsLogErrors;
            isNeedHideUsedProxy = Properties.Settings.Default.IsNeedHideUsedProxy;

            // SetSettings applies the theme without saving, because fields were assigned directly
            // above.
            AddHints();
            SetSettings();
        }
        /// <summary>
        /// Add hints to hints collection
        /// </summary>
        private void AddHints()
        {
            Hints = new ObservableCollection<string>();
            // The stored collection stays null until AddHint first saves it. Only the loop is
            // guarded by this if.
            if(Properties.Settings.Default.Hints != null)
            foreach(var hint in Properties.Settings.Default.Hints)
            {
                Hints.Add(hint);
            }
        }
        /// <summary>
        /// Update settings
        /// </summary>
        private void UpdateSettings()
        {
            if (LightOrDark != null)
            {
                Properties.Settings.Default.LightOrDark = LightOrDark;
                Properties.Settings.Default.Theme = SelectedTheme;
            }
            Properties.Settings.Default.Save();
            SetSettings();
        }
        /// <summary>
        /// Set User settings to global window
        /// </summary>
        public void SetSettings()
        {
            // Nothing is applied until both parts are known, so a half-built name like "Light." is
            // never passed to ThemeManager.
            if (string.IsNullOrEmpty(LightOrDark) || string.IsNullOrEmpty(SelectedTheme))
            {
                return;
            }
            string selectedTheme = LightOrDark + "." + SelectedTheme;
            ThemeManager.Current.ChangeTheme(System.Windows.Application.Current, selectedTheme, false);
            // Bindings on Services.Global get the AdditionalColor change as well as bindings on
            // this model.
            Services.Global.OnPropertyChanged("AdditionalColor");
        }
        /// <summary>
        /// Show dialog to select profile folder
        /// </summary>
        public void SetProfileDir()
        {
            // A cancelled dialog or a dialog error leaves ProfilesFolderPath unchanged. Errors are
            // only logged.
            try
            {
                FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
                if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    ProfilesFolderPath = folderBrowserDialog.SelectedPath;
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }
        /// <summary>
        /// Try to open log.txt in Notepad++
        /// </summary>
        public void OpenLog()
        {
            // This relative path resolves against the current working directory, not the
            // executable folder.
            string logPath = "log.txt";
            //Check log file is exists
            if (File.Exists(logPath))
            {
                //Try to open in Notepad++
                try
                {
                    Process.Start("C:\\Program Files (x86)\\Notepad++\\notepad++.exe", logPath);
                }
                catch (Exception)
                {
                    // Runs only when the first start throws, e.g. no editor at that fixed path.
                    try
                    {
                        //Try to open in Notepad
                        Process.Start("C:\\Windows\\system32\\notepad.exe", logPath);
                    }
                    catch (Exception ex)
                    {
                        //Something wrong, log this
                        Log.Write(ex);
                    }
                }
            }
            else
            {
                // A missing log is reported as a localized message; no file is created.
                var message = (string)System.Windows.Application.Current.FindResource("lang_settings_FileNotFound");
                OnSendMessage(message);
            }
        }

        internal void AddHint(string findProfileString)
        {
            // Hints are stored trimmed and lower-cased, so " Foo" and "foo" are one entry. Null
            // input throws.
            string s = findProfileString.Trim().ToLower();
            // An existing hint moves to the front, so the list has no duplicates and the newest is
            // first.
            if (hints.Contains(s))
            {
                hints.Remove(s);
            }
            hints.Insert(0, s);
            // Keeps at most 100. The 101st distinct hint drops the oldest one at the end.
            while (hints.Count > maxHintsCount)
            {
                hints.RemoveAt(hints.Count - 1);
            }
            // Settings persist a StringCollection, so the whole list is copied and rewritten on
            // each call.
            StringCollection tempColl = new StringCollection();

            hints.ToList().ForEach(h => tempColl.Add(h));
            Properties.Settings.Default.Hints = tempColl;
            Properties.Settings.Default.Save();
        }
        readonly int maxHintsCount = 100;
    }
}
