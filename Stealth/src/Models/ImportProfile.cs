using EasyMvvm.Core;
using Newtonsoft.Json.Linq;
using Stealth.Entities;
using Stealth.Etc;
using Stealth.Helpers;
using System.IO;
using System.Security.Cryptography;
using WinForms = System.Windows.Forms;

namespace Stealth.Models
{
    /// <summary>
    /// The import window's model: finds Chromium user-data roots under a folder and imports the
    /// selected ones as profiles.
    /// </summary>
    public class ImportProfile : BaseModel
    {
        string selectedPath;
        string profileTitle;
        int beginFilesCount;
        int copiedFilesCount;
        List<SearchProfilesResult> profilesResults;
        bool isNeedStop;

        public string SelectedPath
        {
            get { return selectedPath; }
            set
            {
                selectedPath = value;
                OnPropertyChanged(nameof(SelectedPath));
            }
        }
        public string ProfileTitle
        {
            get { return profileTitle; }
            set
            {
                profileTitle = value;
                OnPropertyChanged(nameof(ProfileTitle));
            }
        }
        public int BeginFilesCount
        {
            get { return beginFilesCount; }
            set
            {
                beginFilesCount = value;
                OnPropertyChanged(nameof(BeginFilesCount));
            }
        }
        public int CopiedFilesCount
        {
            get { return copiedFilesCount; }
            set
            {
                copiedFilesCount = value;
                OnPropertyChanged(nameof(CopiedFilesCount));
                OnPropertyChanged(nameof(CopyProgress));
            }
        }
        public int CopyProgress => BeginFilesCount == 0 ? 0 : CopiedFilesCount * 100 / BeginFilesCount;
        /// <summary>
        /// Replaced whole by each scan.
        /// </summary>
        public List<SearchProfilesResult> ProfilesResults
        {
            get { return profilesResults; }
            set
            {
                profilesResults = value;
                OnPropertyChanged(nameof(ProfilesResults));
            }
        }

        public void SelectFolder()
        {
            var dialog = new WinForms.FolderBrowserDialog();
            if (dialog.ShowDialog() == WinForms.DialogResult.OK)
            {
                SelectedPath = dialog.SelectedPath;
            }
        }

        public async void Scan()
        {
            var roots = await ChromiumRootScanner.ScanForUserDataRootsAsync(SelectedPath);
            // "...\Google\Chrome\User Data" is shown as "Chrome".
            ProfilesResults = roots.Select(r => new SearchProfilesResult { Path = r, Title = Path.GetFileName(Path.GetDirectoryName(r)) ?? r }).ToList();
        }

        public void Stop()
        {
            isNeedStop = true;
        }

        /// <summary>
        /// Imports the selected roots one by one; a failed one is reported and the next goes on.
        /// </summary>
        public async void Import()
        {
            isNeedStop = false;
            foreach (var result in (ProfilesResults ?? new List<SearchProfilesResult>()).Where(r => r.IsSelected).ToList())
            {
                if (isNeedStop)
                {
                    break;
                }
                ProfileTitle = result.Title;
                BeginFilesCount = Directory.GetFiles(result.Path, "*", SearchOption.AllDirectories).Length;
                CopiedFilesCount = 0;
                try
                {
                    var profile = new Profile { Title = result.Title, AESKey = ReadAESKey(result.Path), HashString = AvatarGen.GenerateHash() };
                    var call = await ProfileHelper.Import(profile, result.Path, count => CopiedFilesCount = count, () => isNeedStop);
                    if (!call.Success)
                    {
                        OnSendMessage($"{result.Title}: {call.Error.Message}");
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                    OnSendMessage($"{result.Title}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// The root's cookie key: Local State's os_crypt.encrypted_key without its "DPAPI" prefix,
        /// unprotected for the current user, base64.
        /// </summary>
        static string ReadAESKey(string rootPath)
        {
            var localState = JObject.Parse(File.ReadAllText(Path.Combine(rootPath, "Local State")));
            byte[] encryptedKey = Convert.FromBase64String((string)localState["os_crypt"]["encrypted_key"]);
            return Convert.ToBase64String(ProtectedData.Unprotect(encryptedKey[5..], null, DataProtectionScope.CurrentUser));
        }
    }
}
