using Shared.Models;
using Stealth.Helpers;
using System.Collections.ObjectModel;

namespace Stealth.Models
{
    /// <summary>
    /// The program's single instances
    /// </summary>
    public static class Services
    {
        public static Global Global { get; set; }
        /// <summary>
        /// Proxies to choose from, read from proxies.json in the working folder.
        /// </summary>
        public static ObservableCollection<Proxy> Proxies { get; set; }
        public static LangManager LangManager { get; set; }

        public static void Create()
        {
            Proxies = ObjectHelper.InitObject<ObservableCollection<Proxy>>("proxies.json") ?? new ObservableCollection<Proxy>();
            LangManager = new LangManager();
            Global = new Global();
        }
    }
}
