using Newtonsoft.Json.Linq;
using Shared;
using Shared.Models;
using Stealth.Etc;
using Stealth.Extensions;
using Stealth.Models;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;

namespace Stealth.Helpers
{
    /// <summary>
    /// Help with import, create and copy profiles
    /// </summary>
    internal class ProfileHelper
    {
        /// <summary>
        /// These are shared by all calls and reset at the start of each Import, so they belong to
        /// the latest import started.
        /// </summary>
        private static Action<int> setCounter;
        private static Func<bool> isNeedStop;
        private static int copiedFilesCount;

        /// <summary>
        /// Import profile from selected dir
        /// </summary>
        /// <param name="profile"></param>
        /// <param name="selectedPath"></param>
        /// <returns></returns>
        internal static async Task<CallResult> Import(Entities.Profile profile, string selectedPath, Action<int> setCounter_, Func<bool> isNeedStop_)
        {
            setCounter = setCounter_;
            isNeedStop = isNeedStop_;
            copiedFilesCount = 0;

            // A new random folder is assigned before copying, so the source never lands on an
            // existing profile folder.
            profile.GenerateDirName();

            string profilePath = profile.ProfilePath;
            //Copy a source folder to a new location
            var callResult = await DirectoryCopyAsync(selectedPath, profilePath, true);
            if (!callResult.Success)
            {
                return callResult;
            }
            //Generate avatar
            var avatar = Common.GetBitmapImage(AvatarGen.GenerateAvatar(profile.HashString));
            //This odd part of the code retrieves the encryption key and saves it in the place required by the new version in the browser
            var callResultKey = SaveAESKey(profile);
            if (!callResultKey.Success)
            {
                return callResultKey;
            }
            // Set only after the key step succeeds, so a failed import leaves the profile object
            // without an avatar.
            profile.AvatarImage = avatar;
            //Save profile to global list
            Services.Global.Profiles.Add(profile);
            if (Global.IsFree)
            {
                try
                {
                    // On the free tier, entries are dropped from the front of the list until the
                    // count fits. With a limit of 3 and 4 profiles, index 0 goes. Folders stay on
                    // disk.
                    while(Services.Global.Profiles.Count > Services.Global.MaxFreeProfiles)
                    {
                        Services.Global.Profiles.RemoveAt(0);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }
            //Save
            Services.Global.SaveProfiles();
            return callResultKey;
        }
        /// <summary>
        /// This odd part of the code retrieves the encryption key and saves it in the place required by the new version in the browser
        /// </summary>
        /// <param name="profile"></param>
        /// <returns></returns>
        private static CallResult SaveAESKey(Entities.Profile profile)
        {
            Error error = null;
            try
            {
                // AESKey must be base64. Protection uses the current Windows user scope, so only
                // that user can unprotect it.
                var bytes = ProtectedData.Protect(Convert.FromBase64String(profile.AESKey), null, DataProtectionScope.CurrentUser);

                // Five prefix bytes come before the protected bytes. For example, 230 protected
                // bytes make a 235-byte buffer, which is then base64 encoded.
                byte[] prependAppBoundKeyPrefix = new byte[5 + bytes.Length];
                prependAppBoundKeyPrefix[0] = (byte)'D';
                prependAppBoundKeyPrefix[1] = (byte)'P';
                prependAppBoundKeyPrefix[2] = (byte)'A';
                prependAppBoundKeyPrefix[3] = (byte)'P';
                prependAppBoundKeyPrefix[4] = (byte)'I';
                for (int i = 0; i < bytes.Length; i++)
                {
                    prependAppBoundKeyPrefix[i + 5] = bytes[i];
                }
                string appBoundEncryptedKey = Convert.ToBase64String(prependAppBoundKeyPrefix);
                // Throws if "Local State" is missing or has no "os_crypt" object. Any failure
                // returns the localized key error.
                var json = JObject.Parse(File.ReadAllText($"{profile.ProfilePath}\\Local State"));
                json["os_crypt"]["encrypted_key"] = appBoundEncryptedKey;
                // Other keys are kept. JObject.ToString writes the file indented.
                File.WriteAllText($"{profile.ProfilePath}\\Local State", json.ToString());
            }
            catch (Exception ex)
            {
                error = new Error((string)Application.Current.FindResource("lang_message_ExceptionWhileWritingKey"));
                Log.Write(ex);
            }
            return new CallResult { Error = error };
        }

        /// <summary>
        /// Copy directory recursively async
        /// </summary>
        /// <param name="sourceDirName"></param>
        /// <param name="destDirName"></param>
        /// <param name="copySubDirs"></param>
        /// <returns></returns>
        private static async Task<CallResult> DirectoryCopyAsync(string sourceDirName, string destDirName, bool copySubDirs)
        {
            // Stop is checked once per folder, not per file, so it takes effect at the next
            // subfolder.
            if (isNeedStop.Invoke())
            {
                return new CallResult { Error = new Error("stoped") };
            }
            try
            {
                // Get the subdirectories for the specified directory.
                DirectoryInfo dir = new DirectoryInfo(sourceDirName);
                if (!dir.Exists)
                {
                    throw new DirectoryNotFoundException(
                        "Source directory does not exist or could not be found: "
                        + sourceDirName);
                }
                DirectoryInfo[] dirs = dir.GetDirectories();

                // Create the destination directory
                Directory.CreateDirectory(destDirName);

                // Get the files in the source directory and copy to the destination directory.
                FileInfo[] files = dir.GetFiles();
                foreach (FileInfo file in files)
                {
                    string temppath = Path.Combine(destDirName, file.Name);
                    await IOHelper.CopyFileAsync(file.FullName, temppath);
                    // A file that fails to copy throws, and the import ends with that error.
                    setCounter(++copiedFilesCount);
                }

                // If copying subdirectories, copy them recursively
                if (copySubDirs)
                {
                    foreach (DirectoryInfo subdir in dirs)
                    {
                        string temppath = Path.Combine(destDirName, subdir.Name);
                        // The first failing subfolder ends the copy; later siblings are not
                        // copied.
                        var callResult = await DirectoryCopyAsync(subdir.FullName, temppath, copySubDirs);
                        if (!callResult.Success)
                        {
                            return callResult;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                return new CallResult { Error = new Error(ex) };
            }
            
            return new CallResult { };
        }
    }
}
