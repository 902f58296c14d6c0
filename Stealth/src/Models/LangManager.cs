using Stealth.Helpers;
using System.Collections.ObjectModel;

namespace Stealth.Models
{
    /// <summary>
    /// Browser UI locales and accept-language lists to choose from
    /// </summary>
    public class LangManager
    {
        const string AcceptLanguagesFile = "accept_languages.json";

        public List<string> Localizations { get; } = new List<string>
        {
            "en-US", "en-GB", "ru", "uk", "de", "fr", "es", "it", "pl", "pt-BR", "tr", "ja", "zh-CN"
        };

        /// <summary>
        /// Kept in accept_languages.json in the working folder.
        /// </summary>
        public ObservableCollection<string> AcceptLanguagesColl { get; } =
            ObjectHelper.InitObject<ObservableCollection<string>>(AcceptLanguagesFile) ??
            new ObservableCollection<string> { "en-US,en;q=0.9", "ru-RU,ru;q=0.9,en-US;q=0.8,en;q=0.7" };

        /// <summary>
        /// Adds the languages that are not in the list yet.
        /// </summary>
        public static void AddNewLangs(List<string> langs)
        {
            var coll = Services.LangManager.AcceptLanguagesColl;
            langs.Where(l => !coll.Contains(l)).ToList().ForEach(coll.Add);
            ObjectHelper.SaveObject(AcceptLanguagesFile, coll);
        }

        public static void ResetLangs()
        {
            Services.LangManager.AcceptLanguagesColl.Clear();
            ObjectHelper.SaveObject(AcceptLanguagesFile, Services.LangManager.AcceptLanguagesColl);
        }
    }
}
