using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Newtonsoft.Json.Linq;
using Shared.Enums;
using Shared.Models;
using Stealth.Entities;
using Stealth.Extensions;
using Stealth.Helpers;
using Stealth.Models;
using Xunit;

namespace Tests;

public class OtherJobsTests
{
    /// <summary>
    /// The last part is the file name. Parent folders are created first, and "{}" makes each file a
    /// valid empty JSON object.
    /// </summary>
    static void Touch(string root, params string[] parts)
    {
        var path = Path.Combine(new[] { root }.Concat(parts).ToArray());
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, "{}");
    }

    [Fact]
    public async Task Scanner_FindsUserDataRoots_SkippingExcludedNamesAndStoppingAtMaxDepth()
    {
        var root = Helpers.TempFolder();
        Touch(root, "Google", "User Data", "Default", "Preferences");
        Touch(root, "Google", "User Data", "Inner", "Root", "Profile 1", "Preferences");
        Touch(root, "Windows", "User Data", "Default", "Preferences");
        Touch(root, "a", "b", "c", "User Data", "Default", "Preferences");

        // Only Google's root should be found. "Windows" is an excluded name, a/b/c/User Data lies
        // deeper than maxDepth 2, and the nested Profile 1 under Google's root adds no second
        // entry.
        var found = await ChromiumRootScanner.ScanForUserDataRootsAsync(root, maxDepth: 2);

        Assert.Equal(new[] { Path.Combine(root, "Google", "User Data") }, found);
        // A root that does not exist yields an empty result, not an exception.
        Assert.Empty(await ChromiumRootScanner.ScanForUserDataRootsAsync(Path.Combine(root, "missing")));
    }

    [Fact]
    public void FreeLimit_MarksProfilesBeyondTheLimitInactive_AndFreesThemWhenNotFree()
    {
        var profiles = Enumerable.Range(0, 5).Select(_ => new Profile()).ToList();
        profiles[1].ProfileState = ProfileState.Opened;

        // With a limit of 3, indexes 3 and 4 become Inactive. The opened profile inside the limit
        // keeps its state.
        FreeProfilesLimiter.Apply(profiles, 3, true);
        Assert.Equal(new[] { ProfileState.Closed, ProfileState.Opened, ProfileState.Closed, ProfileState.Inactive, ProfileState.Inactive },
            profiles.Select(p => p.ProfileState));

        // Without the free flag, no profile stays Inactive.
        FreeProfilesLimiter.Apply(profiles, 3, false);
        Assert.DoesNotContain(ProfileState.Inactive, profiles.Select(p => p.ProfileState));

        // On the free plan, creating is allowed only below the limit (2 < 3, but not 3). Without
        // the flag the count does not matter.
        Assert.True(FreeProfilesLimiter.IsCreateAvailable(2, true, 3));
        Assert.False(FreeProfilesLimiter.IsCreateAvailable(3, true, 3));
        Assert.True(FreeProfilesLimiter.IsCreateAvailable(3, false, 3));
    }

    [Fact]
    public void ProfilesFilter_FollowsGlobalsProfiles_AndReverseSearchShowsTheOthers()
    {
        var global = Helpers.Global;
        var red = new Profile { Title = "Red shop", ProfilePath = Helpers.TempFolder() };
        var blue = new Profile { Title = "Blue", Description = "no match", ProfilePath = Helpers.TempFolder() };
        global.Profiles.Add(red);
        // Inserting at the front checks that the filter follows the collection's order, not the
        // order of adding.
        global.Profiles.Insert(0, blue);
        var filter = global.ProfilesFilter;
        Assert.Equal(global.Profiles, filter.FilteredProfiles);

        // Mixed case and a double space still match "Red shop". The reverse flag shows only the
        // profiles that do not match, so Blue, whose description is "no match", stays.
        filter.FindProfile("RED  red", true);
        Assert.Equal(global.Profiles.Where(p => p != red), filter.FilteredProfiles);

        // Refresh drops the search and shows every profile again.
        filter.Refresh();
        Assert.Equal(global.Profiles, filter.FilteredProfiles);

        global.Profiles.Remove(red);
        global.Profiles.Remove(blue);
        // The filter stays bound to global.Profiles after removals, and its count follows.
        Assert.Equal(global.Profiles, filter.FilteredProfiles);
        Assert.Equal(global.Profiles.Count, filter.AllProfilesCount);
    }

    [Fact]
    public void TimeZones_AreReadFromTheShippedFile()
    {
        // Global is read only for its side effect of setting up the app before TZService.TZs is
        // used.
        _ = Helpers.Global;
        var moscow = Assert.Single(TZService.TZs, t => t.Value == "Russian Standard Time");
        Assert.Equal((3d, "MSK", "Europe/Moscow"), (moscow.Offset, moscow.Abbr, moscow.UTC.Single()));
        // Fractional offsets such as 5.5 hours are kept.
        Assert.Equal(5.5, TZService.TZs.Single(t => t.Abbr == "IST").Offset);
    }

    [Fact]
    public void CookieText_ConvertsGoodInput()
    {
        // The fields are tab-separated: domain, httpOnly, path, secure, expiry, name, value.
        // Surrounding spaces are trimmed, the eighth field is ignored, and SameSite defaults to
        // -1.
        var lines = new StringCollection { " .example.com\tTRUE\t/\tFALSE\t1700000000\tsid\t abc \textra" };
        var fromText = Assert.Single(lines.ToInstantCookiesList().Data);
        Assert.Equal((".example.com", true, "/", false, 1700000000d, "sid", "abc", -1),
            (fromText.Domain, fromText.HttpOnly, fromText.Path, fromText.Secure, fromText.Expires, fromText.Name, fromText.Value, fromText.SameSite));

        var objects = JArray.Parse("""
            [{"domain":".a.com","httpOnly":false,"path":"/","secure":true,"expirationDate":1700000000.5,"name":"n","value":"v","sameSite":"no_restriction"},
             {"domain":".b.com","httpOnly":true,"path":"/p","secure":false,"name":"m","value":"w","sameSite":"strict"}]
            """);
        var fromJson = objects.ToInstantCookiesList();
        Assert.True(fromJson.Success);
        // A missing expirationDate gives 0. "no_restriction" maps to 0 and "strict" to 2.
        Assert.Equal(new[] { (1700000000.5, 0), (0d, 2) }, fromJson.Data.Select(c => (c.Expires, c.SameSite)));
    }

    [Fact]
    public void SavedProfiles_KeepTheirFieldsAndProxy_WithoutImageOrBrowser()
    {
        var global = Helpers.Global;
        var profile = new Profile
        {
            Title = "Saved", Description = "d", ProfilePath = Helpers.TempFolder(), HashString = "h", AESKey = "a2V5", LocalIp = "192.168.1.20",
            TimeZone = "UTC", Localization = "ru", AcceptLanguages = "ru-RU", AvatarImage = new object(),
            Proxy = new Proxy { Host = "127.0.0.1", Port = 3128, Login = "u", Pwd = "p", ProxyProtocol = ProxyProtocol.SOCKS5, ExternalIp = "198.51.100.9" }
        };
        global.Profiles.Add(profile);
        global.SaveProfiles();
        // SaveProfiles writes profiles.json, which is read straight back here.
        var loaded = ObjectHelper.InitObject<ObservableCollection<Profile>>("profiles.json");
        // The shared Global is cleaned up so other tests do not see this profile.
        global.Profiles.Remove(profile);

        var back = Assert.Single(loaded, p => p.Title == "Saved");
        Assert.Equal((profile.Description, profile.ProfilePath, profile.HashString, profile.AESKey, profile.LocalIp, profile.TimeZone, profile.Localization, profile.AcceptLanguages),
            (back.Description, back.ProfilePath, back.HashString, back.AESKey, back.LocalIp, back.TimeZone, back.Localization, back.AcceptLanguages));
        Assert.Equal(profile.Proxy, back.Proxy);
        Assert.Equal((ProxyProtocol.SOCKS5, "u", "p", "198.51.100.9"), (back.Proxy.ProxyProtocol, back.Proxy.Login, back.Proxy.Pwd, back.Proxy.ExternalIp));
        // The avatar and the browser instance are not persisted and come back null.
        Assert.Null(back.AvatarImage);
        Assert.Null(back.ChromeInstance);

        var broken = Path.Combine(Helpers.TempFolder(), "broken.json");
        File.WriteAllText(broken, "{ not json");
        // Malformed JSON and a missing file both give null instead of throwing.
        Assert.Null(ObjectHelper.InitObject<List<Profile>>(broken));
        Assert.Null(ObjectHelper.InitObject<List<Profile>>(broken + ".missing"));
    }

    [Fact]
    public async Task DirectoryCopy_CopiesNestedTrees_AndTheSyncOneRefusesToOverwrite()
    {
        var source = Helpers.TempFolder();
        Touch(source, "top.txt");
        Touch(source, "sub", "deeper", "file.txt");
        var target = Helpers.TempFolder();
        var asyncTarget = Helpers.TempFolder();

        IOHelper.DirectoryCopy(source, target, true);
        // A file that a running browser holds open is still copied.
        using (File.Open(Path.Combine(source, "top.txt"), FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
        {
            await IOHelper.DirectoryCopyAsync(source, asyncTarget, true);
        }

        Assert.True(File.Exists(Path.Combine(target, "sub", "deeper", "file.txt")));
        Assert.True(File.Exists(Path.Combine(asyncTarget, "sub", "deeper", "file.txt")));
        Assert.Equal("{}", File.ReadAllText(Path.Combine(asyncTarget, "top.txt")));
        // Files already in the target make the sync copy throw even with true passed. The async
        // copy below overwrites them.
        Assert.Throws<IOException>(() => IOHelper.DirectoryCopy(source, target, true));
        await IOHelper.DirectoryCopyAsync(source, target, true);

        // A file that cannot be written fails the async copy too.
        var blocked = Helpers.TempFolder();
        // A folder sitting where top.txt should be written makes the write fail.
        Directory.CreateDirectory(Path.Combine(blocked, "top.txt"));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => IOHelper.DirectoryCopyAsync(source, blocked, true));
    }
}
