/*
 * Fills in defaults and checks the install inputs that do not involve ports. Resolve checks the
 * install directory and the instance title, then hands a secondary's URL to ResolveMainUrl, which
 * may call a MAIN probe over the network. Both methods add to one shared error list, and they may
 * rewrite InstallDir, InstanceName or MainInstanceUrl on the options they are given.
 */
using Setup.Core.Services;
using Setup.Platform.Services;

namespace Setup.Core.Input;

/// <summary>
/// Fills in and checks the install directory, the instance title and, for a secondary, the MAIN URL.
/// Every problem is reported; none stops the others from being checked.
/// </summary>
public static class InstallInputResolver
{
    /// <summary>
    /// Returns true only when no error was collected. errors is assigned before any check runs, so
    /// it refers to the same list that gets filled.
    /// </summary>
    public static bool Resolve(
        InstallationOptions options,
        IInstallInputSource source,
        out IReadOnlyList<InstallInputError> errors,
        Action<string>? log = null,
        bool offline = false,
        IMainInstanceProbe? probe = null)
    {
        var found = new List<InstallInputError>();
        errors = found;

        if (string.IsNullOrWhiteSpace(options.InstallDir))
        {
            options.InstallDir = source.DefaultInstallDir;
            log?.Invoke($"InstallDir: blank, using the default {options.InstallDir}");
        }
        else if (!Path.IsPathFullyQualified(options.InstallDir.Trim()))
        {
            // The path is trimmed only for this test; the stored value keeps any surrounding
            // whitespace.
            found.Add(new InstallInputError(nameof(options.InstallDir), "INSTALL_DIR_INVALID",
                $"'{options.InstallDir}' is not an absolute path."));
        }

        var title = (options.InstanceName ?? string.Empty).Trim();
        // Only a MAIN gets the Default title. A blank title on a secondary falls through to
        // INSTANCE_NAME_REQUIRED below.
        if (title.Length == 0 && options.IsMainInstance)
        {
            options.InstanceName = title = "Default";
            log?.Invoke("InstanceName: blank, using Default for a MAIN installation");
        }
        if (title.Length == 0)
        {
            found.Add(new InstallInputError(nameof(options.InstanceName), "INSTANCE_NAME_REQUIRED",
                "A secondary installation needs an instance title."));
        }
        else if (ServiceNameHelper.SanitizeWindowsServiceName(title).Length == 0)
        {
            // Rejected when the sanitized service name comes out empty, even though the title
            // itself is not blank.
            found.Add(new InstallInputError(nameof(options.InstanceName), "INSTANCE_NAME_INVALID",
                $"'{title}' leaves nothing for a service name: use letters, digits, '-', '_' or '.'."));
        }

        // The MAIN URL is checked only for a secondary; a MAIN's MainInstanceUrl is left as it is.
        if (!options.IsMainInstance)
            ResolveMainUrl(options, found, log, offline, probe);

        return found.Count == 0;
    }

    /// <summary>
    /// Returns at the first URL problem, so a secondary gets at most one MainInstanceUrl error.
    /// </summary>
    private static void ResolveMainUrl(
        InstallationOptions options,
        List<InstallInputError> found,
        Action<string>? log,
        bool offline,
        IMainInstanceProbe? probe)
    {
        var url = (options.MainInstanceUrl ?? string.Empty).Trim();
        const string field = nameof(options.MainInstanceUrl);
        if (url.Length == 0)
        {
            found.Add(new InstallInputError(field, "MAIN_URL_REQUIRED", "A secondary installation needs the MAIN instance URL."));
            return;
        }
        if (!MainInstanceProbe.TryParseHttpUrl(url, out _))
        {
            found.Add(new InstallInputError(field, "MAIN_URL_INVALID", $"'{url}' is not an absolute http(s) URL."));
            return;
        }
        // When offline, a well-formed URL is accepted without contacting it.
        if (offline)
            return;

        // With no injected probe, a real MainInstanceProbe makes blocking HTTP calls here.
        var result = (probe ?? new MainInstanceProbe()).Probe(url);
        if (!result.Ok)
        {
            found.Add(new InstallInputError(field, result.FailureCode, result.FailureDetail));
            return;
        }
        if (!string.IsNullOrWhiteSpace(result.ResolvedServiceUrl) && result.ResolvedServiceUrl != url)
        {
            options.MainInstanceUrl = result.ResolvedServiceUrl;
            log?.Invoke($"MainInstanceUrl: {url} resolved to the service URL {result.ResolvedServiceUrl}");
        }
    }
}
