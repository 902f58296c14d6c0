using Stealth.Models;
using Stealth.Entities;
using Stealth.Enums;
using EasyMvvm.Core;
using MahApps.Metro.Controls.Dialogs;
using Newtonsoft.Json.Linq;
using Shared.Models;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Net.Http;
using System.Threading.Channels;
using System.Windows.Interop;
using System.Windows.Media.Animation;

namespace Stealth.ViewModels;

/// <summary>
/// Exposes the Global model to the main window; apart from AppVariant, IsSelectAll and Langs,
/// members pass straight through to it.
/// </summary>
public class GlobalViewModel : BaseViewModel
{
    private Global global;

    public override void InitializeViewModel()
    {
        // Model must be a Global, otherwise this cast throws. Every pass-through member below
        // reads this field.
        global = (Global)Model;
    }

    public string AppVariant
    {
        get
        {
            if (Global.IsFree)
                return Config.AppName + " Free";
            else
                return Config.AppName + " Pro";
        }
    }

    public bool IsBusy => global.IsBusy;

    public string ProcessStatus => global.ProcessStatus;

    public bool IsAvailableCreateProfile => global.IsAvailableCreateProfile;

    public string MybotLogin => global.MybotLogin;

    public string SoftVersion => global.SoftVersion;

    public ProfilesFilter ProfilesFilter => global.ProfilesFilter;

    public int AllProfilesCount => ProfilesFilter.AllProfilesCount;

    public int VisibleProfilesCount => ProfilesFilter.VisibleProfilesCount;

    public Entities.Profile SelectedProfile { get => global.SelectedProfile; set => global.SelectedProfile = value; }


    public string FindProfileString { get => global.FindProfileString; set => global.FindProfileString = value; }

    public ObservableCollection<string> Hints => global.Hints;

    public RelayCommand ClearFindProfileFilterCommand => new RelayCommand(obj => global.ClearFindProfileFilter());

    public RelayCommand FindProfileCommand => new RelayCommand(obj => global.FindProfile());

    public string AdditionalColor => Global.SwitchSettings?.AdditionalColor;


    /// <summary>
    /// Tri-state "select all" over the filtered profiles only. It is null when some are selected
    /// and some are not, false when none are selected (including an empty list), and true when all
    /// are.
    /// </summary>
    public bool? IsSelectAll
    {
        get
        {
            var isSelectedProfile = ProfilesFilter.FilteredProfiles.FirstOrDefault(p => p.IsSelected == true);
            var unSelectedProfile = ProfilesFilter.FilteredProfiles.FirstOrDefault(p => p.IsSelected == false);
            if (isSelectedProfile != null && unSelectedProfile != null)
                return null;
            else if (isSelectedProfile == null)
                return false;
            else
                return true;
        }
        set
        {
            // A null (indeterminate) value from the checkbox is ignored, so a mixed selection is
            // never overwritten.
            if (value != null)
                ProfilesFilter.FilteredProfiles.ToList().ForEach(p => p.IsSelected = (bool)value);
        }
    }

    public string Language { get => global.Language; set => global.Language = value; }
    public List<string> Langs => new List<string> { "RU", "EN" };
}
