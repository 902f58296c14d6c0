using EasyMvvm.Core;
using MahApps.Metro.Controls.Dialogs;
using Newtonsoft.Json.Linq;
using Stealth.Entities;
using Stealth.Models;
using System.Collections.Generic;
using System.Linq;

namespace Stealth.ViewModels;


/// <summary>
/// Wraps the ImportProfile model for the import view. The view must be Views.ImportProfile so it
/// can supply the dialog coordinator.
/// </summary>
public class ImportProfileViewModel : BaseViewModel
{
    ImportProfile modelImportProfile;
    public IDialogCoordinator dialogCoordinator;
    public override void InitializeViewModel()
    {
        modelImportProfile = (ImportProfile)Model;
        dialogCoordinator = ((Views.ImportProfile)View).dialogCoordinator;
        modelImportProfile.PropertyChanged += OnModelPropertyChanged;
    }

    /// <summary>
    /// ProfilesResults is replaced as a whole list, so both it and HasProfilesResults are raised
    /// again when the model reports the change.
    /// </summary>
    private void OnModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ImportProfile.ProfilesResults))
        {
            OnPropertyChanged(nameof(ProfilesResults));
            OnPropertyChanged(nameof(HasProfilesResults));
        }
    }

    public string SelectedPath { get => modelImportProfile.SelectedPath; set => modelImportProfile.SelectedPath = value; }
    public string ProfileTitle => modelImportProfile.ProfileTitle;
    public int BeginFilesCount => modelImportProfile.BeginFilesCount;
    public int CopiedFilesCount => modelImportProfile.CopiedFilesCount;
    public int CopyProgress => modelImportProfile.CopyProgress;

    public List<SearchProfilesResult> ProfilesResults => modelImportProfile.ProfilesResults;
    public bool HasProfilesResults => modelImportProfile.ProfilesResults?.Count > 0;

    public bool IsAllSelected
    {
        // A null or empty result list reads as not all selected, so the header checkbox stays
        // clear.
        get => ProfilesResults != null && ProfilesResults.Count > 0 && ProfilesResults.All(r => r.IsSelected);
        set
        {
            if (ProfilesResults == null)
                return;

            foreach (SearchProfilesResult result in ProfilesResults)
            {
                result.IsSelected = value;
            }

            // Nothing here listens to the items' IsSelected, so the aggregate is raised by hand.
            OnPropertyChanged(nameof(IsAllSelected));
        }
    }
}
