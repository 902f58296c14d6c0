using MahApps.Metro.Controls.Dialogs;
using Stealth.Entities;
using Stealth.Enums;
using Stealth.Models;
using EasyMvvm.Core;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Shared.Models;

namespace Stealth.ViewModels;


/// <summary>
/// Pass-through view model for the profile editor. The same screen serves creating and editing,
/// told apart by ProfilerMode.
/// </summary>
internal class ProfileEditorViewModel : BaseViewModel
{
    ProfileEditor modelProfileEditor;
    public IDialogCoordinator dialogCoordinator;
    public override void InitializeViewModel()
    {
        modelProfileEditor = (ProfileEditor)Model;
        // View must be Stealth.Views.ProfileEditor, otherwise the cast throws.
        dialogCoordinator = ((Stealth.Views.ProfileEditor)View).dialogCoordinator;
    }

    public Profile Profile => modelProfileEditor.Profile;
    public ObservableCollection<Proxy> Proxies => modelProfileEditor.Proxies;
    /// <summary>
    /// True only for ProfilerMode.Edit; every other mode counts as creating.
    /// </summary>
    public bool IsEditingMode => modelProfileEditor.ProfilerMode == ProfilerMode.Edit;
    public List<TZ> TZs => modelProfileEditor.TZs;
    public List<string> Localizations => modelProfileEditor.Localizations;
    public ObservableCollection<string> AcceptLanguagesCol => modelProfileEditor.AcceptLanguagesCol;
    public CookieFormat CookieFormat { get => modelProfileEditor.CookieFormat; set => modelProfileEditor.CookieFormat = value; }
    public CookiesImportMode CookiesImportMode { get => modelProfileEditor.CookiesImportMode; set => modelProfileEditor.CookiesImportMode = value; }
    public bool IsExpiresInt { get => modelProfileEditor.IsExpiresInt; set => modelProfileEditor.IsExpiresInt = value; }
    public bool IsBusy => modelProfileEditor.IsBusy;
    public string ProcessStatus => modelProfileEditor.ProcessStatus;
}
