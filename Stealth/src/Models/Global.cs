using EasyMvvm.Core;
using MasterDevs.ChromeDevTools.Protocol.Chrome.Network;
using Shared;
using Shared.Models;
using Stealth.Entities;
using Stealth.Enums;
using Stealth.Etc;
using Stealth.Extensions;
using Stealth.Helpers;
using Stealth.ProxyTracker;
using Stealth.ViewModels;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Reflection;
using System.Windows;

namespace Stealth.Models
{
    /// <summary>
    /// The main window's model: the profile list, its search, and opening profiles.
    /// </summary>
    public class Global : BaseModel
    {
        const string ProfilesFile = "profiles.json";
        Profile selectedProfile;
        string findProfileString;
        bool isBusy;
        string processStatus;
        string mybotLogin;

        /// <summary>
        /// The licence state. Pro needs the account server, which is not part of this build, so
        /// the program stays Free.
        /// </summary>
        public static bool IsFree { get; internal set; } = true;
        public static SwitchSettings SwitchSettings => SwitchSettings.GetInstance();

        public Global()
        {
            Profiles = ObjectHelper.InitObject<ObservableCollection<Profile>>(ProfilesFile) ?? new ObservableCollection<Profile>();
            FreeProfilesLimiter.Apply(Profiles, MaxFreeProfiles, IsFree);
            foreach (var profile in Profiles)
            {
                LoadAvatar(profile);
            }
            ProfilesFilter = ProfilesFilter.GetInstance(Profiles);
            Profiles.CollectionChanged += Profiles_CollectionChanged;
            ProxyMod = new ProxyMod(SaveProfiles, OnSendMessage);
        }

        public ObservableCollection<Profile> Profiles { get; }
        public int MaxFreeProfiles { get; } = 5;
        public ProfilesFilter ProfilesFilter { get; }
        public ProxyMod ProxyMod { get; }
        public bool IsAvailableCreateProfile =>
            FreeProfilesLimiter.IsCreateAvailable(Profiles.Count(p => p.ProfileState != ProfileState.Inactive), IsFree, MaxFreeProfiles);
        public ObservableCollection<string> Hints => SwitchSettings.Hints;
        public string SoftVersion => Assembly.GetExecutingAssembly().GetName().Version.ToString();

        public Profile SelectedProfile
        {
            get { return selectedProfile; }
            set
            {
                selectedProfile = value;
                OnPropertyChanged(nameof(SelectedProfile));
            }
        }
        public string FindProfileString
        {
            get { return findProfileString; }
            set
            {
                findProfileString = value;
                OnPropertyChanged(nameof(FindProfileString));
            }
        }
        public bool IsBusy
        {
            get { return isBusy; }
            set
            {
                isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
            }
        }
        public string ProcessStatus
        {
            get { return processStatus; }
            set
            {
                processStatus = value;
                OnPropertyChanged(nameof(ProcessStatus));
            }
        }
        /// <summary>
        /// The account's login; stays empty, since sign-in is not part of this build.
        /// </summary>
        public string MybotLogin
        {
            get { return mybotLogin; }
            set
            {
                mybotLogin = value;
                OnPropertyChanged(nameof(MybotLogin));
            }
        }
        /// <summary>
        /// "RU" or "EN": swaps the lang_* dictionary and keeps the choice in the settings.
        /// </summary>
        public string Language
        {
            get { return string.IsNullOrEmpty(Properties.Settings.Default.Language) ? "EN" : Properties.Settings.Default.Language; }
            set
            {
                Properties.Settings.Default.Language = value;
                Properties.Settings.Default.Save();
                var dictionaries = Application.Current.Resources.MergedDictionaries;
                dictionaries.Where(d => d.Source?.OriginalString.Contains("/Lang.") == true).ToList().ForEach(d => dictionaries.Remove(d));
                dictionaries.Add(new ResourceDictionary { Source = new Uri($"pack://application:,,,/src/Resources/Lang.{Language}.xaml") });
                OnPropertyChanged(nameof(Language));
            }
        }

        public void SaveProfiles()
        {
            lock (Profiles)
            {
                ObjectHelper.SaveObject(ProfilesFile, Profiles);
            }
        }

        /// <summary>
        /// Applies the current search again
        /// </summary>
        public void SyncProfilesViewWithProfiles()
        {
            if (string.IsNullOrWhiteSpace(FindProfileString))
            {
                ProfilesFilter.Refresh();
            }
            else
            {
                ProfilesFilter.FindProfile(FindProfileString, false);
            }
        }

        public void FindProfile()
        {
            ProfilesFilter.FindProfile(FindProfileString, false);
        }

        public void ClearFindProfileFilter()
        {
            FindProfileString = null;
            ProfilesFilter.Refresh();
        }

        public void CreateProfile()
        {
            new ProfileEditor(UsedProxies(null)).Show(new Views.ProfileEditor(), new ProfileEditorViewModel(), true);
        }

        public void EditProfile()
        {
            if (SelectedProfile == null)
            {
                return;
            }
            new ProfileEditor(SelectedProfile, UsedProxies(SelectedProfile)).Show(new Views.ProfileEditor(), new ProfileEditorViewModel(), true);
        }

        /// <summary>
        /// Opens the selected profile's browser, unless it runs already or is beyond the free limit,
        /// showing the busy status meanwhile.
        /// </summary>
        public async void OpenSelectedProfile()
        {
            var profile = SelectedProfile;
            if (profile == null || profile.ProfileState is ProfileState.Opened or ProfileState.Inactive)
            {
                return;
            }
            IsBusy = true;
            ProcessStatus = LocalizeHelper.Get("lang_profiles_editor_StartBrowser");
            var call = await OpenProfile(profile, OpenProfileMode.Normal);
            IsBusy = false;
            ProcessStatus = null;
            if (!call.Success)
            {
                OnSendMessage(LocalizeHelper.Get("lang_profiles_editor_UnableToOpenBrowserProfile") + Environment.NewLine + call.Error.Message);
            }
        }

        public void OpenImport()
        {
            new ImportProfile().Show(new Views.ImportProfile(), new ImportProfileViewModel(), true);
        }

        public void OpenSettings()
        {
            SwitchSettings.Show(new Views.SettingsWindow(), new SwitchSettingsViewModel { Version = SoftVersion }, true);
        }

        /// <summary>
        /// Starts the profile's browser. A Normal open also registers the profile with the tracker
        /// and publishes its IPs for the browser; CookiesExport returns all of its cookies.
        /// </summary>
        public async Task<CallResult<Cookie[]>> OpenProfile(Profile profile, OpenProfileMode mode)
        {
            MemoryMappedFileWriter writer = null;
            try
            {
                if (mode == OpenProfileMode.Normal)
                {
                    ProxyMod.Tracker.Register(profile);
                    writer = new MemoryMappedFileWriter(ProxyIpTracker.GetKey(profile));
                    writer.Attach(ProxyMod.Tracker);
                    writer.Write(profile.Proxy?.ExternalIp, profile.LocalIp);
                }
                profile.ChromeInstance = await ChromeInstance.Start(profile);
                profile.ProfileState = ProfileState.Opened;
                if (writer != null)
                {
                    var process = profile.ChromeInstance.ChromeProcess.Process;
                    process.EnableRaisingEvents = true;
                    process.Exited += (s, e) =>
                    {
                        profile.ProfileState = ProfileState.Released;
                        writer.Dispose();
                        profile.ChromeInstance = null;
                        profile.ProfileState = ProfileState.Closed;
                    };
                    _ = ProxyMod.Tracker.RefreshAsync(ProxyIpTracker.GetKey(profile));
                }
                var result = new CallResult<Cookie[]>();
                if (mode == OpenProfileMode.CookiesExport)
                {
                    result.Data = await profile.ChromeInstance.GetCookies();
                }
                return result;
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                writer?.Dispose();
                if (profile.ChromeInstance != null)
                {
                    await profile.ChromeInstance.Close();
                }
                profile.ProfileState = ProfileState.Error;
                return new CallResult<Cookie[]> { Error = new Error(ex) };
            }
        }

        List<Proxy> UsedProxies(Profile except)
        {
            return Profiles.Where(p => p != except && p.Proxy != null).Select(p => p.Proxy).ToList();
        }

        static void LoadAvatar(Profile profile)
        {
            if (profile.AvatarPath == null)
            {
                profile.UpdateAvatarImageFromHash();
            }
            else
            {
                profile.AvatarImage = Common.GetBitmapImage(profile.GetPathToAvatar());
            }
        }

        /// <summary>
        /// Keeps the filtered view and the free limit in step with the list, and saves it.
        /// </summary>
        void Profiles_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (Profile profile in e.OldItems ?? Array.Empty<Profile>())
            {
                ProfilesFilter.Remove(profile);
            }
            int index = e.NewStartingIndex;
            foreach (Profile profile in e.NewItems ?? Array.Empty<Profile>())
            {
                ProfilesFilter.Add(profile, index++);
            }
            FreeProfilesLimiter.Apply(Profiles, MaxFreeProfiles, IsFree);
            SaveProfiles();
            OnPropertyChanged(nameof(IsAvailableCreateProfile));
        }
    }
}
