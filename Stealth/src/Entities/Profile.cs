using EasyMvvm;
using Newtonsoft.Json;
using Shared.Models;
using Stealth.Etc;
using System.Runtime.CompilerServices;

namespace Stealth.Entities
{
    /// <summary>
    /// A browser profile, saved to profiles.json and to profile.json in its folder.
    /// </summary>
    public class Profile : BaseEntity
    {
        string title;
        string description;
        string profilePath;
        string avatarPath;
        string hashString;
        object avatarImage;
        Proxy proxy;
        string localIp;
        ProfileState profileState;
        bool isSelected;
        string localization;
        string acceptLanguages;
        string timeZone;

        public string Title { get => title; set => Set(ref title, value); }
        public string Description { get => description; set => Set(ref description, value); }
        public string ProfilePath { get => profilePath; set => Set(ref profilePath, value); }
        public string NameOfParent { get; set; }
        public string AvatarPath { get => avatarPath; set => Set(ref avatarPath, value); }
        public string HashString { get => hashString; set => Set(ref hashString, value); }
        /// <summary>
        /// The avatar's BitmapImage, held as object so that reading the profile needs no WPF.
        /// </summary>
        [JsonIgnore]
        public object AvatarImage { get => avatarImage; set => Set(ref avatarImage, value); }
        /// <summary>
        /// The browser's cookie key, base64.
        /// </summary>
        public string AESKey { get; set; }
        public Proxy Proxy { get => proxy; set => Set(ref proxy, value); }
        public string LocalIp { get => localIp; set => Set(ref localIp, value); }
        [JsonIgnore]
        public ProfileState ProfileState { get => profileState; set => Set(ref profileState, value); }
        [JsonIgnore]
        public bool IsSelected { get => isSelected; set => Set(ref isSelected, value); }
        [JsonIgnore]
        public ChromeInstance ChromeInstance { get; set; }
        /// <summary>The browser's UI locale, one of LangManager.Localizations.</summary>
        public string Localization { get => localization; set => Set(ref localization, value); }
        /// <summary>The accept-language list, one of LangManager.AcceptLanguagesColl.</summary>
        public string AcceptLanguages { get => acceptLanguages; set => Set(ref acceptLanguages, value); }
        /// <summary>The Value of a TZ from timezones.json.</summary>
        public string TimeZone { get => timeZone; set => Set(ref timeZone, value); }

        void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            field = value;
            OnPropertyChanged(name);
        }
    }
}
