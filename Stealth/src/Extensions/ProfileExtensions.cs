using Stealth.Entities;
using Stealth.Etc;
using Stealth.Helpers;
using Stealth.Models;
using System;
using System.IO;

namespace Stealth.Extensions
{
    public static class ProfileExtensions
    {
        /// <summary>
        /// Generate ProfileImage from HashString
        /// </summary>
        /// <param name="profile"></param>
        /// <param name="hash"></param>
        public static void UpdateAvatarImageFromHash(this Profile profile, string hash = null)
        {
            try
            {
                // A profile with AvatarPath set keeps its own image. A hash avatar is generated
                // only when AvatarPath is null.
                if (profile.AvatarPath != null)
                {
                    return;
                }
                // A given hash is used instead of HashString.
                var avatarBmp = AvatarGen.GenerateAvatar(hash ?? profile.HashString);
                profile.AvatarImage = Common.GetBitmapImage(avatarBmp);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }
        /// <summary>
        /// Return path to the avatar
        /// </summary>
        /// <param name="profile"></param>
        public static string GetPathToAvatar(this Profile profile)
        {
            try
            {
                // File.Exists on a relative AvatarPath checks the working directory before the
                // profile folder.
                if (profile.AvatarPath != null)
                {
                    // 1. Check absolute path
                    if (File.Exists(profile.AvatarPath))
                    {
                        return profile.AvatarPath;
                    }
                    // 2. Check relative path (relative to profile folder)
                    if (File.Exists(Path.Combine(profile.ProfilePath, profile.AvatarPath)))
                    {
                        return Path.Combine(profile.ProfilePath, profile.AvatarPath);
                    }
                }
                // Null when AvatarPath is null or no file is found in either place.
                return null;
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                return null;
            }
        }

        /// <summary>
        /// Generate folder name for new profile from random string
        /// </summary>
        /// <returns></returns>
        public static void GenerateDirName(this Profile profile)
        {
            try
            {
                // A blank setting uses a fixed folder under LocalApplicationData.
                if (string.IsNullOrWhiteSpace(Global.SwitchSettings.ProfilesFolderPath))
                {
                    string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarveVel");
                    // GetRandomFileName gives an 8.3 style name such as "k3d0f2az.q1m". The folder
                    // is not created here.
                    string rndPath = Path.GetRandomFileName();
                    // NameOfParent is set only for a profile without a path, and only on this
                    // branch.
                    if (profile.ProfilePath == null)
                    {
                        profile.NameOfParent = rndPath;
                    }
                    profile.ProfilePath = Path.Combine(path, rndPath);
                }
                else
                {
                    profile.ProfilePath = Path.Combine(Global.SwitchSettings.ProfilesFolderPath, Path.GetRandomFileName());
                }
            }
            catch (Exception ex)
            {
                // On failure ProfilePath keeps its previous value.
                Log.Write(ex);
            }
        }
    }
}
