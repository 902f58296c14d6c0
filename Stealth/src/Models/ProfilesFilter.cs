/*
 * Keeps a filtered view of one shared profile collection in a single static instance. The first
 * GetInstance call that receives a collection binds to it, copies every profile into
 * FilteredProfiles, and subscribes to both collections so the two count properties are
 * re-announced on any change. Refresh restores the full list, FindProfile replaces it with keyword
 * matches or with the profiles that do not match, and Add and Remove let callers apply single
 * changes to the view.
 */
using EasyMvvm;
using EasyMvvm.Core;
using Stealth.Entities;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;

namespace Stealth.Models
{
    public class ProfilesFilter : BaseEntity
    {
        /// <summary>
        /// Created when the type is first used; Profiles stays null until GetInstance(profiles)
        /// runs, and until then AllProfilesCount, Refresh and FindProfile would dereference null.
        /// </summary>
        private static readonly ProfilesFilter instance = new ProfilesFilter();
        private ObservableCollection<Profile> Profiles { get; set; }
        public ObservableCollection<Profile> FilteredProfiles { get; set; } = new ObservableCollection<Profile>();
        public int AllProfilesCount => Profiles.Count;
        public int VisibleProfilesCount => FilteredProfiles.Count;
        private ProfilesFilter() 
        {
        }
        /// <summary>
        /// Only the first call binds; later calls ignore their argument and return the same
        /// instance.
        /// </summary>
        public static ProfilesFilter GetInstance(ObservableCollection<Profile> profiles)
        {
            if (instance.Profiles == null)
            {
                instance.Profiles = profiles;
                instance.Profiles.ToList().ForEach(p => instance.FilteredProfiles.Add(p));
                // Changes to Profiles only refresh the counters; FilteredProfiles is not updated
                // from them, so callers use Add and Remove.
                instance.Profiles.CollectionChanged += Profiles_CollectionChanged;
                instance.FilteredProfiles.CollectionChanged += FilteredProfiles_CollectionChanged;
            }
            return instance;
        }
        private static void FilteredProfiles_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RefreshCounters();
        }
        private static void Profiles_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RefreshCounters();
        }

        private static void RefreshCounters()
        {
            instance.OnPropertyChanged(nameof(AllProfilesCount));
            instance.OnPropertyChanged(nameof(VisibleProfilesCount));
        }
        public static ProfilesFilter GetInstance()
        {
            return instance;
        }

        internal void Refresh()
        {
            FilteredProfiles.Clear();
            for (int i = 0; i < Profiles.Count; i++)
            {
                FilteredProfiles.Add(Profiles[i]);
            }
        }
        /// <summary>
        /// A null string or one with no keywords leaves the view unchanged. Otherwise a profile
        /// matches when its title or description contains any keyword, ignoring case. For example,
        /// "shop mail" keeps profiles that contain either word.
        /// </summary>
        internal void FindProfile(string findProfileString, bool isReverse)
        {
            if (findProfileString == null)
            {
                return;
            }

            var keyWordsCol = GetKeyWords(findProfileString);
            if (keyWordsCol.Count == 0)
            {
                return;
            }

            FilteredProfiles.Clear();
            var findProfiles = new System.Collections.Generic.List<Profile>();
            foreach(var key in keyWordsCol)
            {
                var col = Profiles.Where(p => (p.Description != null && p.Description.ToLower().Contains(key)) || (p.Title != null && p.Title.ToLower().Contains(key)));
                if (col.Any())
                {
                    foreach (var item in col)
                    {
                        if (!findProfiles.Contains(item))
                        {
                            findProfiles.Add(item);
                        }
                    }
                }
            }

            // The reverse search shows, in source order, the profiles that match no keyword.
            if (isReverse)
            {
                for (int i = 0; i < Profiles.Count; i++)
                {
                    if (!findProfiles.Contains(Profiles[i]))
                    {
                        FilteredProfiles.Add(Profiles[i]);
                    }
                }
            }
            else
            {
                // Matches are listed by keyword first and then by source order, each profile once.
                // The search text is saved as a hint only when this search found something.
                findProfiles.ForEach(t => FilteredProfiles.Add(t));
                if (findProfiles.Count > 0)
                {
                    Global.SwitchSettings.AddHint(findProfileString);
                }
            }
        }

        /// <summary>
        /// Splits on single spaces, drops the empty pieces left by repeated spaces, and lowercases
        /// and removes duplicates, so "A  a b" gives "a" and "b".
        /// </summary>
        private StringCollection GetKeyWords(string findProfileString)
        {
            StringCollection keyWordsCol = new StringCollection();
            foreach (var item in findProfileString.Split(' '))
            {
                if (!string.IsNullOrEmpty(item) && !keyWordsCol.Contains(item.ToLower()))
                {
                    keyWordsCol.Add(item.ToLower());
                }
            }
            return keyWordsCol;
        }

        internal void Remove(Profile profile)
        {
            FilteredProfiles.Remove(profile);
        }

        internal void Add(Profile profile, int newStartingIndex)
        {
            try
            {
                // An index past the end is clamped, so the profile is appended; a negative index
                // throws and is only logged.
                newStartingIndex = newStartingIndex > FilteredProfiles.Count ? FilteredProfiles.Count : newStartingIndex;
                FilteredProfiles.Insert(newStartingIndex, profile);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }
    }
}
