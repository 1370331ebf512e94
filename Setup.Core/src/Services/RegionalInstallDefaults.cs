using System.Globalization;

namespace Setup.Core.Services;

/// <summary>
/// The instance's regional defaults: an IANA time zone, a culture, an ISO 3166 alpha-2 country and
/// how instants are stored. Blank fields take this machine's values.
/// </summary>
public static class RegionalInstallDefaults
{
    public static string DetectIanaTimeZoneId()
    {
        var local = TimeZoneInfo.Local;
        if (local.HasIanaId)
            return local.Id;
        return TimeZoneInfo.TryConvertWindowsIdToIanaId(local.Id, out var iana) ? iana : "Etc/UTC";
    }

    /// <summary>The current culture's name; en-US when the machine runs the invariant culture.</summary>
    public static string DetectLocale()
    {
        var name = CultureInfo.CurrentCulture.Name;
        return string.IsNullOrEmpty(name) ? "en-US" : name;
    }

    /// <summary>The current culture's country; US when it names none.</summary>
    public static string DetectCountryCode()
    {
        try
        {
            return new RegionInfo(DetectLocale()).TwoLetterISORegionName.ToUpperInvariant();
        }
        catch (ArgumentException)
        {
            return "US";
        }
    }

    /// <summary>
    /// Canonical values, or false with an error naming the field: the time zone as an IANA id (a
    /// Windows id is converted), a known culture name, an upper-cased alpha-2 country, and the
    /// storage mode as Utc or ServerLocal.
    /// </summary>
    public static bool TryNormalize(
        string? timeZoneId,
        string? locale,
        string? countryCode,
        string? storageMode,
        out string normalizedTimeZoneId,
        out string normalizedLocale,
        out string normalizedCountryCode,
        out string normalizedStorageMode,
        out string error)
    {
        normalizedTimeZoneId = Blank(timeZoneId) ? DetectIanaTimeZoneId() : timeZoneId!.Trim();
        normalizedLocale = Blank(locale) ? DetectLocale() : locale!.Trim();
        normalizedCountryCode = Blank(countryCode) ? DetectCountryCode() : countryCode!.Trim().ToUpperInvariant();
        normalizedStorageMode = Blank(storageMode) ? "Utc" : storageMode!.Trim();
        error = string.Empty;

        if (TimeZoneInfo.TryConvertWindowsIdToIanaId(normalizedTimeZoneId, out var iana))
            normalizedTimeZoneId = iana;
        if (!TimeZoneInfo.TryConvertIanaIdToWindowsId(normalizedTimeZoneId, out _)
            && !(TimeZoneInfo.TryFindSystemTimeZoneById(normalizedTimeZoneId, out var zone) && zone.HasIanaId))
        {
            error = $"Time zone: '{normalizedTimeZoneId}' is not a known IANA or Windows time zone id.";
            return false;
        }

        try
        {
            normalizedLocale = CultureInfo.GetCultureInfo(normalizedLocale, predefinedOnly: true).Name;
        }
        catch (CultureNotFoundException)
        {
            error = $"Locale: '{normalizedLocale}' is not a known culture name (for example en-US or tr-TR).";
            return false;
        }

        if (normalizedCountryCode.Length != 2 || !normalizedCountryCode.All(char.IsAsciiLetter) || !IsKnownRegion(normalizedCountryCode))
        {
            error = $"Country: '{normalizedCountryCode}' is not an ISO 3166 alpha-2 country code (for example US or TR).";
            return false;
        }

        if (string.Equals(normalizedStorageMode, "Utc", StringComparison.OrdinalIgnoreCase))
            normalizedStorageMode = "Utc";
        else if (string.Equals(normalizedStorageMode, "ServerLocal", StringComparison.OrdinalIgnoreCase))
            normalizedStorageMode = "ServerLocal";
        else
        {
            error = $"Instant storage: '{normalizedStorageMode}' must be Utc or ServerLocal.";
            return false;
        }
        return true;
    }

    private static bool IsKnownRegion(string code)
    {
        try
        {
            return new RegionInfo(code).TwoLetterISORegionName.Equals(code, StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static bool Blank(string? value) => string.IsNullOrWhiteSpace(value);
}
