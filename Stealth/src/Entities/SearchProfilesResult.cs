using EasyMvvm;

namespace Stealth.Entities
{
    /// <summary>
    /// A Chromium user-data root found by the import scan.
    /// </summary>
    public class SearchProfilesResult : BaseEntity
    {
        bool isSelected;
        public string Path { get; set; }
        public string Title { get; set; }
        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }
    }
}
