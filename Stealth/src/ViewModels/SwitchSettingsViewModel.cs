using Stealth.Entities;
using Stealth.Enums;
using Stealth.Models;
using Stealth.Views;
using EasyMvvm.Core;
using System;
using System.Collections.Generic;

namespace Stealth.ViewModels;


/// <summary>
/// Settings screen view model. Apart from Version, every property reads and writes the
/// SwitchSettings model directly.
/// </summary>
public class SwitchSettingsViewModel : BaseViewModel
{
    SwitchSettings switchSettings;

    public override void InitializeViewModel()
    {
        switchSettings = (SwitchSettings)Model;
    }

    public string ProfilesFolderPath { get => switchSettings.ProfilesFolderPath; set => switchSettings.ProfilesFolderPath = value; }
    public bool IsLogErrors { get => switchSettings.IsLogErrors; set => switchSettings.IsLogErrors = value; }

    /// <summary>
    /// Version is held here, not in the model, and setting it raises no change notification.
    /// </summary>
    public string Version { get; set; }

    public List<string> LightOrDarkList => new List<string> { "Light", "Dark" };
    public string LightOrDark { get => switchSettings.LightOrDark; set => switchSettings.LightOrDark = value; }
    public List<string> Themes => switchSettings.Themes;
    public string SelectedTheme { get => switchSettings.SelectedTheme; set => switchSettings.SelectedTheme = value; }
    public bool IsNeedHideUsedProxy { get => switchSettings.IsNeedHideUsedProxy; set => switchSettings.IsNeedHideUsedProxy = value; }
}
