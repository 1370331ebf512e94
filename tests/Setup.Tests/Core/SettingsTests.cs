/*
 * Tests RegionalInstallDefaults.TryNormalize, which turns time zone, locale, country and storage
 * mode into canonical values or returns an error naming the bad field. It also tests
 * SetupAppConfig.Apply, which copies only the settings a JSON file names into an
 * InstallationOptions.
 */
using Setup.Core.Services;

namespace Setup.Tests.Core;

public class SettingsTests
{
    [Fact]
    public void RegionalValuesComeBackCanonicalAndBlanksTakeTheDetectedOnes()
    {
        // Matching ignores case and returns canonical casing: "tr-tr" becomes "tr-TR", "tr"
        // becomes "TR" and "serverlocal" becomes "ServerLocal".
        Assert.True(RegionalInstallDefaults.TryNormalize("Europe/Istanbul", "tr-tr", "tr", "serverlocal",
            out var tz, out var locale, out var country, out var storage, out _));
        Assert.Equal(("Europe/Istanbul", "tr-TR", "TR", "ServerLocal"), (tz, locale, country, storage));

        // A Windows zone ID is mapped to its IANA ID. Empty and whitespace-only locale and country
        // fall back to the detected values, and an empty storage mode falls back to "Utc".
        Assert.True(RegionalInstallDefaults.TryNormalize("W. Europe Standard Time", "", " ", "", out tz, out locale, out country, out storage, out _));
        Assert.Equal("Europe/Berlin", tz);
        Assert.Equal((RegionalInstallDefaults.DetectLocale(), RegionalInstallDefaults.DetectCountryCode(), "Utc"), (locale, country, storage));

        // All-null input is accepted, and the time zone falls back to the detected IANA ID.
        Assert.True(RegionalInstallDefaults.TryNormalize(null, null, null, null, out tz, out _, out _, out _, out _));
        Assert.Equal(RegionalInstallDefaults.DetectIanaTimeZoneId(), tz);
    }

    /// <summary>
    /// Each row spoils one field. "XQ" is a two-letter code that is still rejected, "USA" has three
    /// letters, and "Local" is not accepted although "ServerLocal" is.
    /// </summary>
    [Theory]
    [InlineData("Mars/Olympus", "en-US", "US", "Utc", "Time zone")]
    [InlineData("Etc/UTC", "xx-NOPE", "US", "Utc", "Locale")]
    [InlineData("Etc/UTC", "en-US", "XQ", "Utc", "Country")]
    [InlineData("Etc/UTC", "en-US", "USA", "Utc", "Country")]
    [InlineData("Etc/UTC", "en-US", "US", "Local", "Instant storage")]
    public void AnUnknownValueFailsNamingItsField(string tz, string locale, string country, string storage, string field)
    {
        Assert.False(RegionalInstallDefaults.TryNormalize(tz, locale, country, storage, out _, out _, out _, out _, out var error));
        // The error starts with the field's label followed by a colon.
        Assert.StartsWith(field + ":", error);
    }

    [Fact]
    public void TheSettingsFileSetsWhatItNamesAndAMissingFileChangesNothing()
    {
        var dir = TestSupport.TempDir();
        try
        {
            var path = Path.Combine(dir, "appsettings.json");
            // The file sets the three base URLs and the nested Framework.OfflinePayloadPath, and
            // says nothing about StoreApiPath or FeedApiKey.
            File.WriteAllText(path, "{ \"StoreBaseUrl\": \"http://127.0.0.1:1\", \"FeedBaseUrl\": \"http://127.0.0.1:2/feed\", " +
                                    "\"IdmTokenBaseUrl\": \"http://127.0.0.1:3\", \"Framework\": { \"OfflinePayloadPath\": \"/srv/p.zip\" } }");
            var options = new InstallationOptions { StoreApiPath = "/kept", FeedApiKey = "kept" };
            SetupAppConfig.Apply(options, path);
            Assert.Equal(("http://127.0.0.1:1", "http://127.0.0.1:2/feed", "http://127.0.0.1:3", "/srv/p.zip"),
                (options.StoreBaseUrl, options.FeedBaseUrl, options.IdmTokenBaseUrl, options.Framework.OfflinePayloadPath));
            // Values the file does not name keep what the options already held.
            Assert.Equal(("/kept", "kept"), (options.StoreApiPath, options.FeedApiKey));

            var untouched = new InstallationOptions { StoreBaseUrl = "x" };
            // A missing file leaves the options as they were and throws nothing.
            SetupAppConfig.Apply(untouched, Path.Combine(dir, "missing.json"));
            Assert.Equal("x", untouched.StoreBaseUrl);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
