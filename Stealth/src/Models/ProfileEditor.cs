/*
 * Backs a window that creates or edits one browser profile: a new profile gets a free title, a
 * folder name and a random avatar hash, and an edited profile is worked on as the same object that
 * was passed in. Init fills the proxy list and the language lists, and FixProxy makes sure the
 * profile's own proxy appears in that list. On save, a new profile is written to profile.json and
 * added to the global list, while an edit only resyncs and saves that list. Cookie import and
 * export open the profile through Services.Global.OpenProfile, act on the returned ChromeInstance,
 * close it, and then reset ProfileState and ChromeInstance. IsBusy and ProcessStatus report
 * progress, and OnSendMessage reports errors.
 */
using EasyMvvm;
using EasyMvvm.Core;
using MasterDevs.ChromeDevTools;
using MasterDevs.ChromeDevTools.Protocol.Chrome.Network;
using Microsoft.Win32;
using Newtonsoft.Json;
using Shared;
using Shared.Models;
using Stealth.Entities;
using Stealth.Enums;
using Stealth.Etc;
using Stealth.Extensions;
using Stealth.Helpers;
using Stealth.SimpleViews;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using WinForms = System.Windows.Forms;

namespace Stealth.Models
{
    public class ProfileEditor : BaseModel
    {
        /// <summary>
        /// Backing field that the constructors assign directly, so setting it there raises no
        /// change notification.
        /// </summary>
        Profile profile;
        /// <summary>
        /// Base word for generated titles: "RU" gets the Russian word and any other language gets
        /// the English one.
        /// </summary>
        public static string DefaultProfileTitlePart
        {
            get
            {
                return Services.Global.Language == "RU" ? "Профиль" : "Profile";
            }
        }
        /// <summary>
        /// Only the editing constructor sets this; a new profile keeps the enum's default value.
        /// </summary>
        public ProfilerMode ProfilerMode { get; set; }

        public Profile Profile
        {
            get { return profile; }
            set
            {
                profile = value;
                OnPropertyChanged(nameof(Profile));
            }
        }
        ObservableCollection<Proxy> proxies;
        public ObservableCollection<Proxy> Proxies
        {
            get { return proxies; }
            set
            {
                proxies = value;
                OnPropertyChanged(nameof(Proxies));
            }
        }
        public ObservableCollection<string> AcceptLanguagesCol { get; set; }
        public List<string> Localizations { get; set; }
        /// <summary>
        /// Shared list of time zones, taken from TZService when the editor is created.
        /// </summary>
        public List<TZ> TZs { get; set; } = TZService.TZs;
        /// <summary>
        /// Passed to NetscapeCookieString.ToString on export, where it selects how Expires is
        /// written.
        /// </summary>
        bool isExpiresInt;
        public bool IsExpiresInt
        {
            get { return isExpiresInt; }
            set
            {
                isExpiresInt = value;
                OnPropertyChanged(nameof(IsExpiresInt));
            }
        }
        /// <summary>
        /// Chooses between Netscape text and JSON for both import and export; export throws for any
        /// other value.
        /// </summary>
        CookieFormat cookieFormat;
        public CookieFormat CookieFormat
        {
            get { return cookieFormat; }
            set
            {
                cookieFormat = value;
                OnPropertyChanged(nameof(CookieFormat));
            }
        }
        CookiesImportMode cookiesImportMode;
        public CookiesImportMode CookiesImportMode
        {
            get { return cookiesImportMode; }
            set
            {
                cookiesImportMode = value;
                OnPropertyChanged(nameof(CookiesImportMode));
            }
        }
        bool isBusy;
        public bool IsBusy
        {
            get { return isBusy; }
            set
            {
                isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
            }
        }
        string processStatus;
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
        /// New-profile path: Init runs first so Proxies is ready, then a unique title, a folder
        /// name and a random avatar are set. ProfilePath may still be blank here; AddCreatedPerson
        /// fills it in.
        /// </summary>
        public ProfileEditor(List<Proxy> usedProxies)
        {
            Init(usedProxies);
            profile = new Profile
            {
                Title = CreateProfileTitle(),
            };
            profile.GenerateDirName();
            UpdateAvatar();
        }
        /// <summary>
        /// Edit path: the passed instance itself is edited, so changes show in the global list at
        /// once and SaveEditPerson only has to persist them.
        /// </summary>
        public ProfileEditor(Profile editingProfile, List<Proxy> usedProxies)
        {
            Init(usedProxies);
            ProfilerMode = ProfilerMode.Edit;
            profile = editingProfile;
            profile.UpdateAvatarImageFromHash();
            FixProxy();
        }
        private void Init(List<Proxy> usedProxies)
        {
            // When the setting is on, proxies in usedProxies are left out, compared with Proxy's
            // own equality; FixProxy re-adds the edited profile's proxy if it was dropped here.
            Proxies = Global.SwitchSettings.IsNeedHideUsedProxy ?
                new ObservableCollection<Proxy>(Services.Proxies.Where(p => !usedProxies.Contains(p))) : new ObservableCollection<Proxy>(Services.Proxies);
            Localizations = Services.LangManager.Localizations;
            AcceptLanguagesCol = Services.LangManager.AcceptLanguagesColl;
        }

        /// <summary>
        /// Counts up from 1 and returns the first title no profile uses. For example, with "Profile
        /// 1" and "Profile 2" taken it returns "Profile 3"; with only "Profile 2" taken it returns
        /// "Profile 1", so gaps are filled.
        /// </summary>
        public static string CreateProfileTitle()
        {
            var i = 1;
            while (true)
            {
                var title = $"{DefaultProfileTitlePart} {i}";
                if (Services.Global.Profiles.FirstOrDefault(p => p.Title == title) == null)
                {
                    return title;
                }
                i++;
            }
        }
        /// <summary>
        /// Matches the profile's proxy to a list entry by Host and Port and points the profile at
        /// that entry, so both refer to one object. If nothing matches, the profile's own proxy is
        /// appended so it can still be shown as selected.
        /// </summary>
        private void FixProxy()
        {
            if (profile.Proxy != null)
            {
                var proxy = Proxies.FirstOrDefault(p => p.Host == profile.Proxy.Host && p.Port == profile.Proxy.Port);
                if (proxy == null)
                {
                    Proxies.Add(profile.Proxy);
                }
                else
                {
                    profile.Proxy = proxy;
                }
            }
        }
        public void UpdateAvatar()
        {
            // A fresh random hash gives a different generated avatar each time this is called.
            profile.HashString = AvatarGen.GenerateHash();
            profile.UpdateAvatarImageFromHash();
        }
        public void DelCustomAvatar()
        {
            // Clearing the path makes the image fall back to the hash-based avatar; the copied
            // file stays in the avatars folder.
            profile.AvatarPath = null;
            profile.UpdateAvatarImageFromHash();
        }
        public void AddCustomAvatar()
        {
            try
            {
                OpenFileDialog dialog = new OpenFileDialog();
                dialog.Filter = "Image files (*.jpg, *.jpeg, *.png, *.bmp) | *.jpg; *.jpeg; *.png; *.bmp";
                if (dialog.ShowDialog() == true)
                {
                    string fileName = Path.GetFileName(dialog.FileName);
                    string folder = "avatars";
                    var file = Path.Combine(folder, fileName);
                    string destFile = Path.Combine(profile.ProfilePath, file);
                    string destFolder = Path.Combine(profile.ProfilePath, folder);
                    try
                    {
                        if (!Directory.Exists(destFolder))
                        {
                            Directory.CreateDirectory(destFolder);
                        }
                        // An older image with that name is replaced. Picking an image from the
                        // avatars folder itself makes File.Copy throw; the empty catch swallows
                        // that, and the relative path is still stored.
                        File.Copy(dialog.FileName, destFile, true);
                    }
                    catch { }
                    profile.AvatarPath = file;
                    profile.AvatarImage = Common.GetBitmapImage(profile.GetPathToAvatar());
                    // An empty property name notifies every binding, so the view rereads Profile
                    // and its new image.
                    OnPropertyChanged(string.Empty);
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }
        public void DelProxyFromProfile()
        {
            Profile.Proxy = null;
        }
        /// <summary>
        /// Runs in order: choose a folder, write profile.json, add to the global list, trim for the
        /// free tier, close. If the write fails, the profile is neither added nor closed, so the
        /// user can retry.
        /// </summary>
        public async void AddCreatedPerson()
        {
            if (string.IsNullOrWhiteSpace(Profile.ProfilePath))
            {
                if (string.IsNullOrWhiteSpace(Global.SwitchSettings.ProfilesFolderPath))
                {
                    // With no configured profiles folder, the root is LocalApplicationData\MyBot,
                    // with a random name from GetRandomFileName as the profile folder.
                    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MyBot");
                    Profile.ProfilePath = Path.Combine(dir, Path.GetRandomFileName());
                }
                else
                {
                    Profile.ProfilePath = Path.Combine(Global.SwitchSettings.ProfilesFolderPath, Path.GetRandomFileName());
                }
            }
            try
            {
                if (!Directory.Exists(Profile.ProfilePath))
                {
                    Directory.CreateDirectory(Profile.ProfilePath);
                }
                var path = Path.Combine(Profile.ProfilePath, "profile.json");
                // The whole profile object is serialized with default Json.NET settings and
                // overwrites any existing profile.json.
                var json = JsonConvert.SerializeObject(profile);
                File.WriteAllText(path, json);
            }
            catch (Exception ex)
            {
                OnSendMessage(LocalizeHelper.Get("lang_message_FailedToCreateProfileFolder") + ". " + ex.Message);
                Log.Write(ex);
                return;
            }
            // A profile without a custom image gets its hash-based avatar redrawn before it is
            // shown in the list.
            if (Profile.AvatarPath == null)
            {
                Profile.UpdateAvatarImageFromHash();
            }
            Services.Global.Profiles.Add(Profile);
            if (Global.IsFree)
            {
                try
                {
                    // Removes from the front, so the oldest entries go first. With MaxFreeProfiles
                    // 5 and 6 profiles after the add, index 0 is removed and the new profile,
                    // which is last, stays.
                    while (Services.Global.Profiles.Count > Services.Global.MaxFreeProfiles)
                    {
                        Services.Global.Profiles.RemoveAt(0);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }
            Close();
        }
        /// <summary>
        /// The profile was edited in place, so only the view sync and the save of the whole list
        /// are needed.
        /// </summary>
        public async void SaveEditPerson()
        {
            Services.Global.SyncProfilesViewWithProfiles();
            Services.Global.SaveProfiles();
            Close();
        }
        /// <summary>
        /// When the window closes, the selected proxy is checked again.
        /// </summary>
        public override async void Closing()
        {
            if (profile.Proxy != null)
            {
                await Services.Global.ProxyMod.CheckProxy(profile.Proxy);
            }
        }
        public void AddLangs()
        {
            new AddLanguages().ShowDialog();
        }
        public void OpenProfileDir()
        {
            if (string.IsNullOrWhiteSpace(profile.ProfilePath))
            {
                OnSendMessage(LocalizeHelper.Get("lang_message_PathToFolderNotSpecified"));
                return;
            }
            try
            {
                // A path with no backslash counts as relative to LocalApplicationData: "abc" opens
                // %LocalAppData%\abc, while "D:\p\abc" is used as it stands.
                var profileDir = profile.ProfilePath.Contains('\\') ? profile.ProfilePath : 
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), profile.ProfilePath);
                if (!Directory.Exists(profileDir))
                {
                    OnSendMessage(LocalizeHelper.Get("lang_message_SpecifiedDirectoryDoesNotExist"));
                    return;
                }
                System.Diagnostics.Process.Start("explorer.exe", profileDir);
            }
            catch (Exception ex)
            {
                OnSendMessage(ex.Message);
            }
        }
        public void CopyProfilePath()
        {
            // A null path does nothing; any other value, including an empty one, goes to the
            // clipboard as Unicode text.
            if (profile.ProfilePath == null)
            {
                return;
            }
            Clipboard.SetText(profile.ProfilePath, TextDataFormat.UnicodeText);
        }
        public void ChangeProfileDir()
        {
            var dialog = new WinForms.FolderBrowserDialog();
            var result = dialog.ShowDialog();
            if (result == WinForms.DialogResult.OK)
            {
                // Only the stored path changes; no existing files are moved to the new folder.
                Profile.ProfilePath = dialog.SelectedPath;
            }
        }
        public async void CookiesImport()
        {
            try
            {
                Log.Trace(nameof(CookiesImport));
                // Netscape import takes each non-empty line of the chosen file as one cookie
                // string and leaves parsing to SetCookies.
                if (CookieFormat == CookieFormat.Netscape)
                {
                    var stringCol = GetStringCollectionFromFile(out var path);
                    // A cancelled dialog or a file with no lines returns before IsBusy is set, so
                    // no state needs resetting.
                    if (stringCol.Count == 0)
                    {
                        return;
                    }

                    IsBusy = true;
                    ProcessStatus = LocalizeHelper.Get("lang_profiles_editor_StartBrowser");
                    if ((await Services.Global.OpenProfile(profile, OpenProfileMode.CookiesImport)).Success)
                    {
                        ProcessStatus = LocalizeHelper.Get("lang_message_SettingCookies");
                        var call = await profile.ChromeInstance.SetCookies(stringCol);
                        if (call.Success)
                        {
                            OnSendMessage(LocalizeHelper.Get("lang_message_CookiesHaveBeenImported"));
                        }
                        else
                        {
                            OnSendMessage(LocalizeHelper.Get("lang_message_ErrorImportingCookies") + Environment.NewLine + call.Error.Message);
                        }
                    }
                    else
                    {
                        // After a failed open the profile is marked closed here, so the close step
                        // below is skipped.
                        profile.ProfileState = ProfileState.Closed;
                        profile.ChromeInstance = null;
                        OnSendMessage(LocalizeHelper.Get("lang_profiles_editor_UnableToOpenBrowserProfile"));
                    }
                }
                else
                {
                    OpenFileDialog dialog = new OpenFileDialog();
                    dialog.Filter = "Json Files | *.json";
                    if (dialog.ShowDialog() == true)
                    {
                        // The JSON branch loads a Cookie array, which export writes through
                        // ObjectHelper.SaveObject.
                        var cookies = ObjectHelper.InitObject<Cookie[]>(dialog.FileName);
                        EditCookies(cookies);
                        IsBusy = true;
                        ProcessStatus = LocalizeHelper.Get("lang_profiles_editor_StartBrowser");
                        if ((await Services.Global.OpenProfile(profile, OpenProfileMode.CookiesImport)).Success)
                        {
                            ProcessStatus = LocalizeHelper.Get("lang_message_SettingCookies");
                            var call = await profile.ChromeInstance.SetCookies(cookies);
                            if (call.Success)
                            {
                                OnSendMessage(LocalizeHelper.Get("lang_message_CookiesHaveBeenImported"));
                            }
                            else
                            {
                                Log.Write(call.Error.Message);
                                OnSendMessage(LocalizeHelper.Get("lang_message_ErrorImportingCookies") + Environment.NewLine + call.Error.Message);
                            }
                        }
                        else
                        {
                            // Unlike the Netscape branch, a failed open here shows the user no
                            // message.
                            profile.ProfileState = ProfileState.Closed;
                            profile.ChromeInstance = null;
                        }
                    }
                    else
                    {
                        return;
                    }
                }
                // Runs after both branches; a failed open has already cleared ChromeInstance, so
                // only a browser that opened is closed.
                if (profile.ChromeInstance != null)
                {
                    var closeCall = await profile.ChromeInstance.Close();
                    if (!closeCall.Success)
                    {
                        OnSendMessage(closeCall.Error.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                OnSendMessage(LocalizeHelper.Get("lang_message_ExceptionWhileTryingToImportCookies") + Environment.NewLine + ex.Message);
            }
            // This reset runs after success, failure or a caught exception, but not after the
            // early returns above.
            IsBusy = false;
            ProcessStatus = null;
            profile.ProfileState = ProfileState.Closed;
            profile.ChromeInstance = null;
        }
        /// <summary>
        /// Changes the array in place: every cookie whose SourcePort is 0 gets 443 before it is
        /// sent to the browser.
        /// </summary>
        private void EditCookies(Cookie[] cookies)
        {
            for (int i = 0; i < cookies.Length; i++)
            {
                if (cookies[i].SourcePort == 0)
                {
                    cookies[i].SourcePort = 443;
                }
            }
        }
        /// <summary>
        /// If the profile has no Default\Network\Cookies file yet, opens and closes the browser
        /// once so it can create one. When the close fails, the process is killed and any error
        /// from that is logged.
        /// </summary>
        private async Task EnsuresCreateProfile(Profile profile)
        {
            var cookiesFile = Path.Combine(profile.ProfilePath, @"Default\Network\Cookies");
            if (!File.Exists(cookiesFile))
            {
                await Services.Global.OpenProfile(profile, OpenProfileMode.Normal);
                var closeCall = await profile.ChromeInstance.Close();
                if (!closeCall.Success)
                {
                    Log.Write(closeCall.Error.Message);
                    try
                    {
                        profile.ChromeInstance.ChromeProcess.Process.Kill();
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex.StackTrace);
                    }
                }
            }
        }
        /// <summary>
        /// Shows and returns the error from a failed open or close. A thrown exception is logged and
        /// reported, and the browser process is killed; the returned result then carries no error.
        /// </summary>
        public async Task<CallResult> CookiesExport()
        {
            // Errors from opening or closing the browser are stored here and shown once after the
            // reset below.
            var result = new CallResult();
            IsBusy = true;
            try
            {
                Log.Trace(nameof(CookiesExport));
                WinForms.SaveFileDialog dialog = new WinForms.SaveFileDialog();
                if (CookieFormat == CookieFormat.Netscape)
                {
                    dialog.Filter = "Text Files | *.txt";
                    dialog.DefaultExt = "txt";
                }
                else if (CookieFormat == CookieFormat.Stealth)
                {
                    dialog.Filter = "Json Files | *.json";
                    dialog.DefaultExt = "json";
                }
                else
                {
                    // This check runs before any dialog, so an unknown format goes straight to the
                    // catch block without opening the browser.
                    throw new NotImplementedException($"{LocalizeHelper.Get("lang_message_UnknownCookieFormat")} {CookieFormat}");
                }
                // A new GUID in the name keeps repeated exports from proposing the same file.
                dialog.FileName = $"cookies_{Guid.NewGuid()}";
                dialog.FilterIndex = 2;
                dialog.RestoreDirectory = true;
                if (dialog.ShowDialog() == WinForms.DialogResult.OK)
                {
                    string path = dialog.FileName;
                    // In export mode the open call returns the browser's cookies in Data.
                    var getCookiesCall = await Services.Global.OpenProfile(profile, OpenProfileMode.CookiesExport);
                    if (getCookiesCall.Success)
                    {
                        // записываем куки в файл.
                        string content = "";
                        if (CookieFormat == CookieFormat.Netscape)
                        {
                            foreach (var cookie in getCookiesCall.Data)
                            {
                                var netscapeCookie = new NetscapeCookieString
                                {
                                    Domain = cookie.Domain,
                                    HTTPOnly = cookie.HttpOnly,
                                    Path = cookie.Path,
                                    Secure = cookie.Secure,
                                    Expires = cookie.Expires,
                                    Name = cookie.Name,
                                    Value = cookie.Value
                                };
                                var str = netscapeCookie.ToString(IsExpiresInt);
                                // Writes one Netscape line per cookie, each ending with "\n",
                                // including the last one.
                                content += $"{str}\n";
                            }
                            File.WriteAllText(path, content);
                        }
                        else
                        {
                            // The JSON form is written with ObjectHelper.SaveObject, which the
                            // JSON import reads back with InitObject<Cookie[]>.
                            ObjectHelper.SaveObject(path, getCookiesCall.Data);
                        }
                        // The browser is closed only after a successful open; a failed close is
                        // reported through the result even though the file was already written.
                        var closeCall = await profile.ChromeInstance.Close();
                        if (!closeCall.Success)
                        {
                            result.Error = closeCall.Error;
                        }
                    }
                    else
                    {
                        result.Error = getCookiesCall.Error;
                    }
                }
                else
                {
                    // A cancel leaves the profile and any running browser as they were.
                    IsBusy = false;
                    return result;
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                OnSendMessage(LocalizeHelper.Get("lang_message_ExceptionWhileTryingToExportCookies"));
                try
                {
                    // Each step of the chain may be null because the exception can come before the
                    // browser was started.
                    profile.ChromeInstance?.ChromeProcess?.Process?.Kill();
                }
                catch (Exception exc)
                {
                    Log.Write(exc);
                }
            }
            // The reset runs after every path except a cancelled dialog.
            IsBusy = false;
            ProcessStatus = null;
            profile.ProfileState = ProfileState.Closed;
            profile.ChromeInstance = null;
            if (!result.Success)
            {
                OnSendMessage(LocalizeHelper.Get("lang_message_ExceptionWhileTryingToExportCookies") + Environment.NewLine + result.Error.Message);
            }
            return result;
        }
        /// <summary>
        /// Returns the non-empty lines of a user-picked file, with path set to that file. On
        /// cancel, path is null and the collection is empty. Lines with only whitespace are kept.
        /// On a read error the exception is logged and any lines read so far are still returned.
        /// </summary>
        public static StringCollection GetStringCollectionFromFile(out string path)
        {
            StringCollection coll = new StringCollection();
            path = null;
            try
            {
                OpenFileDialog dialog = new OpenFileDialog();
                dialog.Filter = "All files (*.*)|*.*";
                if (dialog.ShowDialog() == true)
                {
                    path = dialog.FileName;
                    string line;
                    var sr = new StreamReader(path);
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (line != String.Empty)
                        {
                            coll.Add(line);
                        }
                    }
                    sr.Close();
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            return coll;
        }
    }
}
