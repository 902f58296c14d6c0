using Stealth.Entities;
using System.Collections.Generic;

namespace Stealth.Helpers
{
    /// <summary>
    /// Applies the free flavour's profile limit in profile lists.
    /// </summary>
    internal static class FreeProfilesLimiter
    {
        /// <summary>
        /// Marks extra profiles beyond the limit as Inactive. Only meaningful on the free flavour.
        /// </summary>
        public static void Apply(IList<Profile> profiles, int maxActive, bool isFree)
        {
            if (profiles == null)
            {
                return;
            }
            // List order decides the limit. With maxActive 3 and five profiles, indices 3 and 4
            // become Inactive.
            for (int i = 0; i < profiles.Count; i++)
            {
                if (isFree && i >= maxActive)
                {
                    profiles[i].ProfileState = ProfileState.Inactive;
                }
                else if (profiles[i].ProfileState == ProfileState.Inactive)
                {
                    // Profiles inside the limit, or any profile when not free, go from Inactive
                    // back to Closed. Other states are left as they are.
                    profiles[i].ProfileState = ProfileState.Closed;
                }
            }
        }

        /// <summary>
        /// Whether creating one more profile is allowed under current counts.
        /// </summary>
        public static bool IsCreateAvailable(int activeCount, bool isFree, int maxActive)
        {
            // Non-free is always allowed. Free with 2 of 3 gives true; 3 of 3 gives false.
            return !isFree || activeCount < maxActive;
        }
    }
}
