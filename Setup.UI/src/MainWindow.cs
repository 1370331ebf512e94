using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Setup.Core.Input;
using Setup.Core.Install;
using Setup.Core.Services;
using Setup.Core.Services.Idm;
using Setup.Platform.Net;
using Setup.Platform.Services;

namespace Setup.UI;

public sealed partial class MainWindow : Window
{
    private TabControl _tabs = null!;
    private TextBox _eulaBox = null!;
    private CheckBox _acceptEula = null!;
    private TextBox _installDir = null!;
    private TextBox _instanceName = null!;
    private CheckBox _isMain = null!;
    private TextBox _mainUrl = null!;
    private TextBox _appPort = null!;
    private TextBox _workflowPort = null!;
    private TextBox _mgmtPort = null!;
    private TextBox _licenseKey = null!;
    private TextBox _timeZoneId = null!;
    private TextBox _locale = null!;
    private TextBox _countryCode = null!;
    private ComboBox _temporalStorageMode = null!;
    private TextBlock _regionalValidation = null!;
    private Button _signInBtn = null!;
    private TextBlock _signInStatus = null!;
    private TextBlock _serviceNamePreview = null!;
    private TextBlock _installDirValidation = null!;
    private TextBlock _instanceValidation = null!;
    private TextBlock _mainUrlValidation = null!;
    private TextBlock _mainUrlProbeResult = null!;
    private Button _next3 = null!;
    /// <summary>
    /// True only while the HTTP probe of the MAIN URL runs.
    /// </summary>
    private bool _mainProbeRunning;
    private TextBlock _appPortValidation = null!;
    private TextBlock _workflowPortValidation = null!;
    private TextBlock _mgmtPortValidation = null!;
    private TextBlock _summary = null!;
    private ProgressBar _progress = null!;
    private TextBlock _status = null!;
    private string _userAccessToken = string.Empty;
    private Avalonia.Svg.Skia.Svg _logo = null!;
    private Border _step1 = null!;
    private Border _step2 = null!;
    private Border _step3 = null!;
    private Border _step4 = null!;

    /// <summary>
    /// The last path probed for writability and its verdict. _probedOk starting true is never read
    /// for a blank path, which returns before the probe.
    /// </summary>
    private string _probedDir = string.Empty;
    private bool _probedOk = true;
    private string _probedReason = string.Empty;

    /// <summary>
    /// These must match the port box watermarks and the help text (5005 / 5006 / 5007).
    /// </summary>
    private const int DefaultAppPort = 5005;
    private const int DefaultWorkflowPort = 5006;
    private const int DefaultMgmtPort = 5007;

    public MainWindow()
    {
        InitializeComponent(true);
        _tabs = this.FindControl<TabControl>("WizardTabs")!;
        _acceptEula = this.FindControl<CheckBox>("AcceptEula")!;
        _eulaBox = this.FindControl<TextBox>("EulaBox")!;
        _installDir = this.FindControl<TextBox>("InstallDir")!;
        // Replaces the XAML default with the OS default. Change handlers are only attached further
        // down, so seeding here triggers no validation.
        _installDir.Text = DefaultInstallDir;
        _instanceName = this.FindControl<TextBox>("InstanceName")!;
        _isMain = this.FindControl<CheckBox>("IsMain")!;
        _mainUrl = this.FindControl<TextBox>("MainUrl")!;
        _appPort = this.FindControl<TextBox>("AppPort")!;
        _workflowPort = this.FindControl<TextBox>("WorkflowPort")!;
        _mgmtPort = this.FindControl<TextBox>("MgmtPort")!;
        _licenseKey = this.FindControl<TextBox>("LicenseKey")!;
        _timeZoneId = this.FindControl<TextBox>("TimeZoneId")!;
        _locale = this.FindControl<TextBox>("Locale")!;
        _countryCode = this.FindControl<TextBox>("CountryCode")!;
        _temporalStorageMode = this.FindControl<ComboBox>("TemporalStorageMode")!;
        _regionalValidation = this.FindControl<TextBlock>("RegionalValidation")!;
        // Regional fields are seeded from the machine before any handler exists.
        _timeZoneId.Text = RegionalInstallDefaults.DetectIanaTimeZoneId();
        _locale.Text = RegionalInstallDefaults.DetectLocale();
        _countryCode.Text = RegionalInstallDefaults.DetectCountryCode();
        _signInBtn = this.FindControl<Button>("SignInBtn")!;
        _signInStatus = this.FindControl<TextBlock>("SignInStatus")!;
        _serviceNamePreview = this.FindControl<TextBlock>("ServiceNamePreview")!;
        _installDirValidation = this.FindControl<TextBlock>("InstallDirValidation")!;
        _instanceValidation = this.FindControl<TextBlock>("InstanceValidation")!;
        _mainUrlValidation = this.FindControl<TextBlock>("MainUrlValidation")!;
        _mainUrlProbeResult = this.FindControl<TextBlock>("MainUrlProbeResult")!;
        _appPortValidation = this.FindControl<TextBlock>("AppPortValidation")!;
        _workflowPortValidation = this.FindControl<TextBlock>("WorkflowPortValidation")!;
        _mgmtPortValidation = this.FindControl<TextBlock>("MgmtPortValidation")!;
        _summary = this.FindControl<TextBlock>("Summary")!;
        _progress = this.FindControl<ProgressBar>("Progress")!;
        _status = this.FindControl<TextBlock>("Status")!;
        _logo = this.FindControl<Avalonia.Svg.Skia.Svg>("Logo")!;
        _step1 = this.FindControl<Border>("Step1Dot")!;
        _step2 = this.FindControl<Border>("Step2Dot")!;
        _step3 = this.FindControl<Border>("Step3Dot")!;
        _step4 = this.FindControl<Border>("Step4Dot")!;

        this.FindControl<Button>("Cancel1")!.Click += (_, __) => Close();
        this.FindControl<Button>("Next1")!.Click += (_, __) => _tabs.SelectedIndex = 1;
        this.FindControl<Button>("Back2")!.Click += (_, __) => _tabs.SelectedIndex = 0;
        this.FindControl<Button>("Cancel2")!.Click += (_, __) => Close();
        this.FindControl<Button>("Next2")!.Click += (_, __) =>
        {
            // Next2 is also disabled by its binding to AcceptEula. This repeats the rule in code.
            if (!(_acceptEula.IsChecked ?? false))
            {
                _status.Text = "You must accept the agreement";
                return;
            }
            _tabs.SelectedIndex = 2;
        };

        // MAIN changes both whether a blank title is allowed and whether a URL is required.
        _isMain.IsCheckedChanged += (_, __) =>
        {
            ValidateInstance();
            ValidateMainUrl();
        };
        _mainUrl.TextChanged += (_, __) => ValidateMainUrl();
        // Port ownership depends on the install directory, so ports are re-validated too.
        _installDir.TextChanged += (_, __) =>
        {
            ValidateInstallDir();
            ValidatePorts();
        };
        _instanceName.TextChanged += (_, __) =>
        {
            var serviceName = ServiceNameHelper.SanitizeWindowsServiceName(_instanceName.Text ?? string.Empty);
            // The preview is hidden when sanitizing leaves nothing.
            _serviceNamePreview.Text = string.IsNullOrWhiteSpace(serviceName) ? string.Empty : "Service name: " + serviceName;
            ValidateInstance();
        };
        _appPort.TextChanged += (_, __) =>
        {
            // FilterPortDigits may assign Text, which raises TextChanged again. The nested pass
            // finds nothing to strip and stops there, so ValidatePorts runs twice for that edit.
            FilterPortDigits(_appPort);
            ValidatePorts();
        };
        _workflowPort.TextChanged += (_, __) =>
        {
            FilterPortDigits(_workflowPort);
            ValidatePorts();
        };
        _mgmtPort.TextChanged += (_, __) =>
        {
            FilterPortDigits(_mgmtPort);
            ValidatePorts();
        };
        _timeZoneId.TextChanged += (_, __) => ValidateRegionalFields();
        _locale.TextChanged += (_, __) => ValidateRegionalFields();
        _countryCode.TextChanged += (_, __) => ValidateRegionalFields();
        _temporalStorageMode.SelectionChanged += (_, __) => ValidateRegionalFields();

        this.FindControl<Button>("Back3")!.Click += (_, __) => _tabs.SelectedIndex = 1;
        this.FindControl<Button>("Cancel3")!.Click += (_, __) => Close();
        _next3 = this.FindControl<Button>("Next3")!;
        _next3.Click += (_, __) => Next3_Click();
        this.FindControl<Button>("Back4")!.Click += (_, __) => _tabs.SelectedIndex = 2;
        this.FindControl<Button>("Cancel4")!.Click += (_, __) => Close();
        this.FindControl<Button>("InstallBtn")!.Click += InstallBtn_Click;

        _signInBtn.Click += async (_, __) =>
        {
            // The button stays disabled until the browser login finishes, so only one sign-in runs
            // at a time.
            _signInBtn.IsEnabled = false;
            _signInStatus.Text = "Opening browser to sign in…";
            try
            {
                var config = new InstallationOptions();
                SetupAppConfig.Apply(config, Path.Combine(AppContext.BaseDirectory, "appsettings.json"));
                var login = await new IdmInteractiveLogin().LoginAsync(
                    config.IdmTokenBaseUrl,
                    "YOUR_CLIENT_ID",
                    "openid email profile lorsalin.api.store offline_access",
                    CancellationToken.None);
                if (login.Success)
                {
                    // The token is copied into every later snapshot. A failed attempt leaves any
                    // earlier token in place.
                    _userAccessToken = login.AccessToken;
                    _signInStatus.Text = string.IsNullOrWhiteSpace(login.Email) ? "Signed in" : "Signed in as " + login.Email;
                    return;
                }
                _signInStatus.Text = "Sign-in failed: " + login.Error;
            }
            catch (Exception ex)
            {
                _signInStatus.Text = "Sign-in error: " + ex.Message;
            }
            finally
            {
                _signInBtn.IsEnabled = true;
            }
        };

        // A missing or broken logo asset must not stop the window from opening.
        try
        {
            _logo.Path = "avares://Setup.UI/Assets/logo.svg";
        }
        catch
        {
        }

        var eulaPath = Path.Combine(AppContext.BaseDirectory, "EULA.txt");
        // A missing EULA file shows a notice instead of throwing.
        _eulaBox.Text = File.Exists(eulaPath) ? File.ReadAllText(eulaPath) : "EULA not found";
    }

    /// <summary>
    /// Platform default install directory, used when the install directory box is blank.
    /// </summary>
    private static string DefaultInstallDir =>
        OperatingSystem.IsWindows() ? @"C:\Lorsalin" : "/opt/lorsalin";

    /// <summary>
    /// Strips everything but the first 5 digits from a port box's text — the boxes
    /// only ever hold a 1024-65535 port, so extra digits can never be valid.
    /// </summary>
    private static void FilterPortDigits(TextBox box)
    {
        // For example, "50a06" becomes "5006" and "123456" becomes "12345". Text is only assigned
        // when it changed, which avoids an extra TextChanged.
        var current = box.Text ?? string.Empty;
        var digits = new string(current.Where(char.IsDigit).ToArray());
        if (digits.Length > 5) digits = digits[..5];
        if (digits != current) box.Text = digits;
    }

    /// <summary>Returns the box's port or the documented default for a blank box;
    /// -1 when the text is not a number at all. Range/uniqueness is validated later.</summary>
    private static int EffectivePort(TextBox box, int fallback)
    {
        // "" or whitespace gives the fallback and "abc" gives -1. Out-of-range numbers such as
        // 99999 are returned unchanged for later checks.
        var text = (box.Text ?? string.Empty).Trim();
        if (text.Length == 0) return fallback;
        return int.TryParse(text, out var n) ? n : -1;
    }

    /// <summary>Re-renders the regional-defaults error line on every field change. Stays empty while the inputs
    /// resolve, so the Summary and the Install button never carry a stale message once the value is fixed.</summary>
    private bool ValidateRegionalFields()
    {
        // With nothing selected, storage mode reads as "Utc".
        var storage = (_temporalStorageMode.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Utc";
        var ok = RegionalInstallDefaults.TryNormalize(
            _timeZoneId.Text, _locale.Text, _countryCode.Text, storage,
            out _, out _, out _, out _, out var error);
        _regionalValidation.Text = ok ? string.Empty : error;
        return ok;
    }

    /// <summary>Snapshot of every wizard field as core options (ports resolved to their
    /// defaults when blank, regional fields as typed) — validated live by
    /// ValidateInstallDir/ValidateInstance/ValidateMainUrl/ValidatePorts.</summary>
    private InstallationOptions SnapshotOptions()
    {
        // An indeterminate checkbox counts as MAIN. A blank title becomes "Default" only for MAIN,
        // so a secondary's blank title reaches core validation.
        var isMain = _isMain.IsChecked ?? true;
        var dir = (_installDir.Text ?? string.Empty).Trim();
        if (dir.Length == 0) dir = DefaultInstallDir;
        var title = (_instanceName.Text ?? string.Empty).Trim();
        if (title.Length == 0 && isMain) title = "Default";
        var app = EffectivePort(_appPort, DefaultAppPort);
        return new InstallationOptions
        {
            BaseUrl = $"http://localhost:{(app > 0 ? app : DefaultAppPort)}",
            LicenseKey = (!string.IsNullOrWhiteSpace(_licenseKey?.Text) ? _licenseKey!.Text : string.Empty)!,
            UserAccessToken = _userAccessToken,
            ProductId = "lorsalin",
            Version = "1.0.0",
            InstallDir = dir,
            InstanceName = title,
            AppPort = app,
            WorkflowPort = EffectivePort(_workflowPort, DefaultWorkflowPort),
            MgmtPort = EffectivePort(_mgmtPort, DefaultMgmtPort),
            IsMainInstance = isMain,
            MainInstanceUrl = (_mainUrl.Text ?? string.Empty).Trim(),
            Environment = EnvFromRadios(),
            TimeZoneId = (_timeZoneId.Text ?? string.Empty).Trim(),
            Locale = (_locale.Text ?? string.Empty).Trim(),
            CountryCode = (_countryCode.Text ?? string.Empty).Trim(),
            TemporalStorageMode = (_temporalStorageMode.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Utc"
        };
    }

    /// <summary>Runs the full core input validation (input resolution + port planning)
    /// over the current snapshot. Ports the install itself would free are exempted by the
    /// callers before displaying.</summary>
    private static bool RunCoreValidation(
        InstallationOptions options,
        out IReadOnlyList<Setup.Core.Input.InstallInputError> errors,
        Setup.Core.Input.IMainInstanceProbe? probe = null)
    {
        var source = new WizardInputSource();
        var allValid = Setup.Core.Input.InstallInputResolver.Resolve(options, source, out var resolveErrors,
            null, false, probe);
        // The non-short-circuit `&=` always runs port planning, so port errors are collected even
        // when input resolution has already failed. Both lists are merged, and a null list counts
        // as empty.
        allValid &= Setup.Core.Input.PortPlanner.Resolve(options, source, out var portErrors);
        var combined = new List<Setup.Core.Input.InstallInputError>();
        if (resolveErrors is not null) combined.AddRange(resolveErrors);
        if (portErrors is not null) combined.AddRange(portErrors);
        errors = combined;
        return allValid;
    }

    /// <summary>
    /// Drops PORT_IN_USE errors for requested ports that the install flow would free itself
    /// — free, or owned by the product's own services (reinstall). A port held by anything
    /// else stays an error.
    /// </summary>
    private static IReadOnlyList<Setup.Core.Input.InstallInputError> ExemptSelfOwnedPorts(
        IReadOnlyList<Setup.Core.Input.InstallInputError> errors, InstallationOptions options)
    {
        var kept = new List<Setup.Core.Input.InstallInputError>();
        foreach (var e in errors)
        {
            // A port-in-use error is recognised by its code containing IN_USE or its message
            // containing "in use", ignoring case. Every other error is always kept.
            var isPortInUse = (e.Code ?? string.Empty).IndexOf("IN_USE", StringComparison.OrdinalIgnoreCase) >= 0
                || (e.Message ?? string.Empty).IndexOf("in use", StringComparison.OrdinalIgnoreCase) >= 0;
            if (isPortInUse)
            {
                // Fields that map to no port give -1, so their errors are never exempted.
                var port = PortForField(e.Field, options);
                if (port > 0 && Setup.Platform.Net.PortUtil.IsPortFreeOrOwnedByInstall(port, options.InstallDir))
                    continue;  // free or owned — the install flow frees it
            }
            kept.Add(e);
        }
        return kept;
    }

    private static int PortForField(string field, InstallationOptions options)
        => Normalize(field) switch
        {
            "appport" or "applicationport" => options.AppPort,
            "workflowport" => options.WorkflowPort,
            "mgmtport" or "managementport" => options.MgmtPort,
            _ => -1
        };

    /// <summary>
    /// Keeps letters and digits and lowercases them, e.g. "Install_Dir" becomes "installdir". Null
    /// becomes "".
    /// </summary>
    private static string Normalize(string field)
        => new string((field ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    /// <summary>
    /// Clears the per-screen error text. Re-validation only sets a message for fields that
    /// still fail, so a resubmission with the problem fields routed to another screen can
    /// never leave this screen showing stale messages.
    /// </summary>
    private void ClearFieldErrors()
    {
        _installDirValidation.Text = string.Empty;
        _instanceValidation.Text = string.Empty;
        _mainUrlValidation.Text = string.Empty;
        _appPortValidation.Text = string.Empty;
        _workflowPortValidation.Text = string.Empty;
        _mgmtPortValidation.Text = string.Empty;
    }

    /// <summary>
    /// Maps core validation errors onto the wizard's fields by field name (aliases cover the
    /// core's vocabulary: InstanceName/MainInstanceUrl). Unmapped errors are summarized in
    /// the status line.
    /// </summary>
    private void ApplyErrors(IReadOnlyList<Setup.Core.Input.InstallInputError> errors)
    {
        // Unmapped errors replace the status line, joined with " · ".
        var unmapped = new List<string>();
        foreach (var e in errors)
        {
            var target = Normalize(e.Field) switch
            {
                "installdir" or "installdirectory" or "directory" or "path" => _installDirValidation,
                "name" or "instancename" or "instance" or "instancetitle" => _instanceValidation,
                "mainsite" or "maininstanceurl" or "mainurl" => _mainUrlValidation,
                "applicationport" or "appport" => _appPortValidation,
                "workflowport" => _workflowPortValidation,
                "mgmtport" or "managementport" => _mgmtPortValidation,
                _ => null
            };
            if (target is null)
            {
                unmapped.Add($"{e.Field}: {e.Message}");
                continue;
            }
            // Messages are appended, not replaced. Callers that need fresh text must clear the
            // block first, as BuildOptionsFromWizard does through ClearFieldErrors. In
            // ValidatePorts this appends core errors after the per-box message.
            target.Text = string.IsNullOrWhiteSpace(target.Text) ? e.Message : target.Text + " " + e.Message;
        }
        if (unmapped.Count > 0)
            _status.Text = string.Join(" · ", unmapped);
    }

    /// <summary>Runs the core gate and returns the errors that belong to the named wizard
    /// fields (wizard names: InstallDir, InstanceName, MainInstanceUrl, AppPort,
    /// WorkflowPort, MgmtPort).</summary>
    private IReadOnlyList<Setup.Core.Input.InstallInputError> CoreErrorsFor(params string[] fields)
    {
        // Deferred MAIN probe: live validation never opens a network socket. The URL's
        // shape is validated here; reachability is checked when the user leaves the
        // Settings screen, and the install snapshot is validated without this stand-in.
        var options = SnapshotOptions();
        // Live validation passes an accept-all MAIN probe and ignores the boolean result. Only the
        // errors for the requested fields, after the self-owned port exemption, are returned.
        RunCoreValidation(options, out var errors, MainWindow.DeferredMainProbe.Instance);
        var blocking = ExemptSelfOwnedPorts(errors, options);
        var wanted = fields.Select(Normalize).ToArray();
        return blocking.Where(e => wanted.Contains(Normalize(e.Field))).ToList();
    }

    /// <summary>Install directory: blank ⇒ default path; existing dir accepted (no reject);
    /// core rules apply; and the probed write access is surfaced inline here (not deferred
    /// to install time).</summary>
    private bool ValidateInstallDir()
    {
        var dir = (_installDir.Text ?? string.Empty).Trim();
        var coreErrors = CoreErrorsFor(nameof(InstallationOptions.InstallDir));
        if (coreErrors.Count > 0)
        {
            _installDirValidation.Text = string.Join(" ", coreErrors.Select(e => e.Message));
            _installDir.BorderBrush = Avalonia.Media.Brushes.Red;
            return false;
        }
        if (dir.Length == 0)
        {
            _installDirValidation.Text = $"Blank — the default {DefaultInstallDir} will be used.";
            _installDir.BorderBrush = Avalonia.Media.Brushes.Orange;
            return true;
        }

        // The writability probe is cached by exact trimmed text, so retyping the same path does
        // not create and delete another temp file on every keystroke.
        if (!string.Equals(_probedDir, dir, StringComparison.Ordinal))
        {
            _probedDir = dir;
            _probedOk = TryProbeDirectoryWritable(dir, out _probedReason);
        }
        if (!_probedOk)
        {
            _installDirValidation.Text = _probedReason;
            _installDir.BorderBrush = Avalonia.Media.Brushes.Red;
            return false;
        }

        // An existing directory is accepted without a message. A missing one is created during
        // install.
        _installDirValidation.Text = Directory.Exists(dir) ? string.Empty : "Does not exist yet — it will be created.";
        _installDir.BorderBrush = Avalonia.Media.Brushes.Green;
        return true;
    }

    /// <summary>Resolves the nearest existing ancestor and creates + deletes a temp file
    /// there to prove it is writable.</summary>
    private static bool TryProbeDirectoryWritable(string dir, out string reason)
    {
        reason = string.Empty;
        try
        {
            // A relative path is rejected before probing, since walking its ancestors would
            // resolve against the current directory.
            if (!Path.IsPathRooted(dir))
            {
                reason = "Enter an absolute path.";
                return false;
            }

            // Walks up to the nearest existing ancestor, e.g. C:\Lorsalin\a\b with only C:\ present
            // probes C:\. The walk stops when GetDirectoryName gives null or the same path at the
            // root.
            var probe = dir;
            while (!string.IsNullOrWhiteSpace(probe) && !Directory.Exists(probe))
            {
                var parent = Path.GetDirectoryName(probe);
                if (string.IsNullOrWhiteSpace(parent) || parent == probe) break;
                probe = parent;
            }
            if (string.IsNullOrWhiteSpace(probe) || !Directory.Exists(probe))
            {
                reason = "Path cannot be created — no existing parent directory.";
                return false;
            }

            // A random file name avoids clashing with an existing file. The file is created and
            // deleted at once, only to prove write access.
            var temp = Path.Combine(probe, $".lorsalin-setup-{Guid.NewGuid():N}.tmp");
            using (File.Create(temp)) { }
            File.Delete(temp);
            return true;
        }
        catch (Exception ex)
        {
            // Any exception, such as access denied or an IO error, becomes a not-writable verdict
            // carrying its message.
            reason = $"Not writable ({ex.Message}). Run Setup elevated or pick another directory.";
            return false;
        }
    }

    /// <summary>Instance title: optional for MAIN (blank → "Default"); core rules apply; an
    /// already-installed title is only a note, because Install offers to remove it.</summary>
    private bool ValidateInstance()
    {
        var title = (_instanceName.Text ?? string.Empty).Trim();
        var coreErrors = CoreErrorsFor(nameof(InstallationOptions.InstanceName));
        // Core errors take priority over the blank-title note, so a rule failure is never shown as
        // merely optional.
        if (coreErrors.Count > 0)
        {
            _instanceValidation.Text = string.Join(" ", coreErrors.Select(e => e.Message));
            _instanceName.BorderBrush = Avalonia.Media.Brushes.Red;
            return false;
        }
        if (title.Length == 0)
        {
            _instanceValidation.Text = "Optional for a MAIN installation — 'Default' will be used.";
            _instanceName.BorderBrush = Avalonia.Media.Brushes.Orange;
            return true;
        }

        var installDir = (_installDir.Text ?? string.Empty).Trim();
        var existing = DetectExistingInstall(installDir, title);
        // An existing install with this title does not block. Install offers to remove it later.
        if (existing is not null)
        {
            _instanceValidation.Text = $"Note: an instance titled '{title}' is already installed — Install will offer to remove it.";
            _instanceName.BorderBrush = Avalonia.Media.Brushes.Orange;
            return true;
        }

        _instanceValidation.Text = string.Empty;
        _instanceName.BorderBrush = Avalonia.Media.Brushes.Green;
        return true;
    }

    /// <summary>MAIN (default): URL not needed. Secondary: core URL rules. Never probes.</summary>
    private bool ValidateMainUrl()
    {
        // Clearing the probe line on every validation stops a stale "MAIN verified" message
        // lingering after the URL or MAIN flag changes.
        _mainUrlProbeResult.Text = string.Empty;

        if (_isMain.IsChecked ?? true)
        {
            _mainUrlValidation.Text = string.Empty;
            // A null brush returns the border to the theme default.
            _mainUrl.BorderBrush = null;
            return true;
        }

        var coreErrors = CoreErrorsFor(nameof(InstallationOptions.MainInstanceUrl));
        if (coreErrors.Count > 0)
        {
            _mainUrlValidation.Text = string.Join(" ",
                coreErrors.Select(e => DescribeMainUrlFailure(e.Code, e.Message, (_mainUrl.Text ?? string.Empty).Trim())));
            _mainUrl.BorderBrush = Avalonia.Media.Brushes.Red;
            return false;
        }

        _mainUrlValidation.Text = string.Empty;
        _mainUrl.BorderBrush = Avalonia.Media.Brushes.Green;
        return true;
    }

    /// <summary>
    /// Known core codes get specific wording. Otherwise the core's message is used, or generic text
    /// when that is blank.
    /// </summary>
    private static string DescribeMainUrlFailure(string code, string coreMessage, string url) => code switch
    {
        "MAIN_URL_INVALID" => "Enter an absolute http(s) URL.",
        "MAIN_URL_UNREACHABLE" => $"No answer from {url}. Is the MAIN instance running and is the port open on that machine?",
        "MAIN_URL_NOT_LORSALIN" => $"{url} answered, but it is not a Lorsalin instance.",
        "MAIN_URL_NOT_MAIN" => $"{url} is a Lorsalin instance but it is NOT a MAIN (it is a secondary).",
        _ => string.IsNullOrWhiteSpace(coreMessage) ? $"{url} could not be verified." : coreMessage
    };

    private void Next3_Click()
    {
        // While a probe is in flight, further clicks do nothing, so two probes never race to
        // advance the wizard.
        if (_mainProbeRunning) return;  // an HTTP probe is already in flight
        // All port / directory / instance / URL validation runs before the Summary and from a
        // fresh snapshot — never advance based on a stale options object.
        var allValid = ValidateInstallDir();
        allValid = ValidateInstance() && allValid;
        allValid = ValidateMainUrl() && allValid;
        allValid = ValidatePorts() && allValid;

        if (!allValid)
        {
            // Validation failed but no field text is showing (e.g. the errors went only to the
            // status line). A generic note keeps the failure visible on this screen.
            if (string.IsNullOrEmpty(_installDirValidation.Text)
                && string.IsNullOrEmpty(_instanceValidation.Text)
                && string.IsNullOrEmpty(_mainUrlValidation.Text)
                && string.IsNullOrEmpty(_appPortValidation.Text)
                && string.IsNullOrEmpty(_workflowPortValidation.Text)
                && string.IsNullOrEmpty(_mgmtPortValidation.Text))
            {
                _instanceValidation.Text = "Invalid input";
            }
            return;
        }

        // MAIN needs no reachability check.
        if (_isMain.IsChecked ?? true)
        {
            // MAIN needs no resolution — advance straight to the summary.
            _mainUrlProbeResult.Text = string.Empty;
            AdvanceToSummary();
            return;
        }

        StartMainProbe();
    }

    /// <summary>
    /// Verifies the entered MAIN URL, resolving a management-UI URL to the service URL.
    /// The HTTP probe runs off the UI thread, and the summary is not built until it has
    /// succeeded. Every failure is blocking.
    /// </summary>
    private void StartMainProbe()
    {
        var entered = (_mainUrl.Text ?? string.Empty).Trim().TrimEnd('/');
        // A blank URL is never probed. ValidateMainUrl shows the core's field error instead.
        if (entered.Length == 0) { ValidateMainUrl(); return; }   // core names the exact field error

        _mainProbeRunning = true;
        // Kept so the button text can be restored after the probe.
        var restoreContent = _next3.Content;
        _next3.IsEnabled = false;
        _next3.Content = "Checking MAIN…";
        _mainUrlValidation.Text = string.Empty;
        _mainUrl.BorderBrush = null;
        _mainUrlProbeResult.Foreground = Avalonia.Media.Brushes.Gray;
        _mainUrlProbeResult.Text = $"Checking MAIN… ({entered})";

        // The HTTP probe runs off the UI thread. Any exception becomes an UNREACHABLE result, so a
        // completion is always posted and the Next button is always restored.
        _ = Task.Run(() =>
        {
            Setup.Core.Input.MainProbeResult result;
            try
            {
                var probe = new Setup.Core.Input.MainInstanceProbe();
                result = probe.Probe(entered);
            }
            catch (Exception probeException)
            {
                result = new Setup.Core.Input.MainProbeResult
                {
                    Ok = false,
                    FailureCode = "MAIN_URL_UNREACHABLE",
                    FailureDetail = probeException.Message
                };
            }

            // Controls may only be touched on the UI thread, so the result is marshalled back
            // through the dispatcher.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => OnMainProbeCompleted(entered, result, restoreContent));
        });
    }

    private void OnMainProbeCompleted(string entered, Setup.Core.Input.MainProbeResult result, object? restoreContent)
    {
        // The button state is restored before the result is inspected, so Next comes back on
        // success and on failure alike.
        _next3.Content = restoreContent;
        _next3.IsEnabled = true;
        _mainProbeRunning = false;

        // A URL edited while the probe ran is not the one verified; Next probes it afresh.
        if ((_mainUrl.Text ?? string.Empty).Trim().TrimEnd('/') != entered) return;

        if (!result.Ok)
        {
            _mainUrl.BorderBrush = Avalonia.Media.Brushes.Red;
            _mainUrlProbeResult.Foreground = Avalonia.Media.Brushes.Red;
            _mainUrlProbeResult.Text = DescribeMainUrlFailure(result.FailureCode, result.FailureDetail, entered);
            return;
        }

        // The resolved service URL falls back to the entered one. The "resolved from" note appears
        // only when the two differ ignoring case.
        var resolvedUrl = string.IsNullOrWhiteSpace(result.ResolvedServiceUrl)
            ? entered
            : result.ResolvedServiceUrl;
        var name = string.IsNullOrWhiteSpace(result.InstanceName) ? "unnamed" : result.InstanceName;
        var ver = string.IsNullOrWhiteSpace(result.FrameworkVersion) ? "?" : result.FrameworkVersion;
        var message = $"MAIN verified: {name} (v{ver}) @ {resolvedUrl}";
        if (!string.Equals(resolvedUrl, entered, StringComparison.OrdinalIgnoreCase))
            message += "\nresolved from management UI → service URL";

        _mainUrl.BorderBrush = Avalonia.Media.Brushes.Green;
        _mainUrlProbeResult.Foreground = Avalonia.Media.Brushes.Green;
        _mainUrlProbeResult.Text = message;
        AdvanceToSummary();
    }

    /// <summary>Normalizes the regional fields for display, renders the Summary from a
    /// fresh snapshot, and moves to the Summary tab.</summary>
    private void AdvanceToSummary()
    {
        // Regional fields are normalized again here. On failure the wizard stays on Settings (tab
        // 2) with the error shown.
        var options = SnapshotOptions();
        if (!RegionalInstallDefaults.TryNormalize(
                options.TimeZoneId, options.Locale, options.CountryCode, options.TemporalStorageMode,
                out var timeZoneId, out var locale, out var country, out var storageMode, out var error))
        {
            _regionalValidation.Text = error;
            _status.Text = "Fix the regional settings before continuing.";
            _tabs.SelectedIndex = 2;
            return;
        }

        _regionalValidation.Text = string.Empty;
        options.TimeZoneId = timeZoneId;
        options.Locale = locale;
        options.CountryCode = country;
        options.TemporalStorageMode = storageMode;

        // The MainUrl line appears only for a secondary installation.
        _summary.Text =
            $"InstallDir: {options.InstallDir}\n" +
            $"Instance: {options.InstanceName}\n" +
            $"IsMain: {options.IsMainInstance}\n" +
            (options.IsMainInstance ? string.Empty : $"MainUrl: {options.MainInstanceUrl}\n") +
            $"AppPort: {options.AppPort}\n" +
            $"WorkflowPort: {options.WorkflowPort}\n" +
            $"MgmtPort: {options.MgmtPort}\n" +
            $"TimeZone: {options.TimeZoneId}\n" +
            $"Locale: {options.Locale}\n" +
            $"Country: {options.CountryCode}\n" +
            $"InstantStorage: {options.TemporalStorageMode}";
        // Tabs: 0 Welcome, 1 EULA, 2 Settings, 3 Review. The hidden Auth Test tab would be 4.
        _tabs.SelectedIndex = 3;
    }

    private bool ValidatePorts()
    {
        var valid = true;
        valid = ValidateSinglePort(_appPort, _appPortValidation) && valid;
        valid = ValidateSinglePort(_workflowPort, _workflowPortValidation) && valid;
        valid = ValidateSinglePort(_mgmtPort, _mgmtPortValidation) && valid;

        var coreErrors = CoreErrorsFor(
            nameof(InstallationOptions.AppPort),
            nameof(InstallationOptions.WorkflowPort),
            nameof(InstallationOptions.MgmtPort));
        if (coreErrors.Count > 0)
        {
            ApplyErrors(coreErrors);
            valid = false;
        }
        return valid;
    }

    private bool ValidateSinglePort(TextBox input, TextBlock message)
    {
        var text = (input.Text ?? string.Empty).Trim();
        if (text.Length == 0) { message.Text = string.Empty; return true; }  // blank ⇒ default, applied at install
        if (!int.TryParse(text, out var port)) { message.Text = "Invalid port"; return false; }

        var installDir = (_installDir.Text ?? string.Empty).Trim();
        // Ownership depends on the install directory, which is why a change to the directory box
        // also re-runs ValidatePorts.
        var freeOrOwned = Setup.Platform.Net.PortUtil.IsPortFreeOrOwnedByInstall(port, installDir);
        // A rejected in-range port is treated as occupied. It passes when this install owns it and
        // is otherwise reported as held by another process. Out-of-range ports fail even when free
        // or owned.
        if (!PortUtil.ValidateSinglePort(port, out var error))
        {
            if (!freeOrOwned)
            {
                message.Text = port is < PortUtil.MinPort or > PortUtil.MaxPort ? (error ?? "Invalid port") : "Port in use by another process";
                return false;
            }
            if (port is < PortUtil.MinPort or > PortUtil.MaxPort) { message.Text = error ?? "Invalid port"; return false; }
        }
        message.Text = PortUtil.IsPortInUse(port)
            ? "In use by this instance (freed on reinstall)"
            : string.Empty;
        return true;
    }

    /// <summary>Detects an already-installed instance with the given title through the core
    /// probe; if the probe fails, falls back to the uninstaller's registration check.</summary>
    private static object? DetectExistingInstall(string installDir, string instanceName)
    {
        // A blank title never matches an existing install.
        if (string.IsNullOrWhiteSpace(instanceName)) return null;
        try
        {
            // If the core probe throws, the uninstaller's registration check decides, returning
            // the title itself as the marker object.
            return ExistingInstallProbe.Detect(installDir, instanceName);
        }
        catch
        {
            // Core probe unavailable — fall back to the registration check.
            return InstanceUninstaller.IsInstalled(instanceName) ? instanceName : null;
        }
    }

    /// <summary>Displays any core-probe value uniformly (a list such as service names, a
    /// scalar like <c>InstanceName</c>, …) by reflecting over its properties, so this UI
    /// needs no compile-time reference to the probe's result type.</summary>
    private static string DescribeExistingInstall(object existing)
    {
        // Indexers, null values, empty strings and empty collections are skipped. Any reflection
        // failure yields an empty string so the dialog still opens.
        try
        {
            var parts = new List<string>();
            foreach (var prop in existing.GetType().GetProperties())
            {
                if (prop.GetIndexParameters().Length > 0) continue;
                var value = prop.GetValue(existing);
                if (value is null) continue;

                // Strings are matched before IEnumerable because a string is also a sequence of
                // chars. Otherwise a string value would be listed one character at a time.
                if (value is string s)
                {
                    if (s.Length > 0) parts.Add($"{prop.Name}: {s}");
                }
                else if (value is System.Collections.IEnumerable enumerable)
                {
                    var items = enumerable.Cast<object?>()
                        .Where(i => i is not null)
                        .Select(i => i!.ToString())
                        .ToList();
                    if (items.Count > 0) parts.Add($"{prop.Name}: {string.Join(", ", items)}");
                }
                else
                {
                    parts.Add($"{prop.Name}: {value}");
                }
            }
            // A non-empty result ends in a newline so the dialog's next line starts cleanly.
            return parts.Count == 0 ? string.Empty : string.Join("\n", parts) + "\n";
        }
        catch
        {
            return string.Empty;
        }
    }

    private async void InstallBtn_Click(object? sender, RoutedEventArgs e)
    {
        var options = BuildOptionsFromWizard();
        if (options is null) return;

        var configPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        // Values from appsettings.json are applied onto the validated options before the
        // existing-instance check and the install.
        SetupAppConfig.Apply(options, configPath);
        // The existing instance is removed first. False means the user cancelled or the uninstall
        // failed.
        if (!await HandleExistingInstanceAsync(options)) return;
        await RunInstallAsync(options);
    }

    /// <summary>
    /// If the same instance title is already installed, asks the user whether to remove
    /// it first and to also delete its files. Choosing "Remove & reinstall" performs the
    /// uninstall here so the fresh install can proceed; "Cancel" aborts without installing.
    /// Returns true when it is safe to (re)install, false to abort.
    /// </summary>
    private async Task<bool> HandleExistingInstanceAsync(InstallationOptions options)
    {
        var existing = DetectExistingInstall(options.InstallDir, options.InstanceName);
        if (existing is null)
            return true;

        // Every service the instance registered gets removed, however many and whatever
        // their names.
        var serviceNames = InstanceUninstaller.ResolveServiceNames(options.InstanceName);

        var reinstallChoice = await ChoiceDialog.ShowAsync(this,
            "Instance already installed",
            $"An instance titled '{options.InstanceName}' is already installed on this machine.\n\n" +
            $"Services: {string.Join(", ", serviceNames)}\n{DescribeExistingInstall(existing)}\n" +
            $"Remove the existing instance before reinstalling?",
            new[] { "Remove & reinstall", "Cancel" });
        // Any answer other than the exact "Remove & reinstall" text cancels the install.
        if (reinstallChoice != "Remove & reinstall")
        {
            _status.Text = "Installation cancelled — instance already installed.";
            return false;
        }

        var instanceDirs = InstanceUninstaller.ResolveInstanceDirs(options.InstallDir, options.InstanceName);
        var filesChoice = await ChoiceDialog.ShowAsync(this,
            "Delete files?",
            "Also delete the instance's files from disk?\n\n" +
            string.Join("\n", instanceDirs.Select(d => "• " + d)) + "\n\n" +
            "Choose 'Keep files' to remove only the Windows services / IIS site.",
            new[] { "Delete files", "Keep files" });
        // Anything other than "Delete files" keeps the files and removes only services and site.
        var deleteFiles = filesChoice == "Delete files";

        _progress.IsIndeterminate = true;
        _status.Text = "Removing existing instance…";
        // Progress created on the UI thread posts each status update back to it.
        var uninstallProgress = new Progress<string>(s => _status.Text = s);
        try
        {
            await new InstanceUninstaller().UninstallAsync(
                options.InstanceName,
                options.InstallDir,
                deleteFiles,
                uninstallProgress,
                CancellationToken.None);
        }
        catch (Exception ex)
        {
            // A failed uninstall stops here, and the install never starts over a half-removed
            // instance.
            _progress.IsIndeterminate = false;
            _status.Text = "Uninstall failed: " + ex.Message;
            return false;
        }
        _progress.IsIndeterminate = false;
        return true;
    }

    private async Task RunInstallAsync(InstallationOptions options)
    {
        _progress.IsIndeterminate = true;
        _status.Text = "Installation starting";

        // Disabled during the run, re-enabled on failure, and replaced by Close on success.
        var installBtn = this.FindControl<Button>("InstallBtn");
        if (installBtn is not null) installBtn.IsEnabled = false;
        var installOrchestrator = new InstallerOrchestrator();
        var progress = new Progress<string>(s => _status.Text = s);
        try
        {
            // ConfigureAwait(true) keeps the continuation on the UI thread, which the control
            // updates below require.
            var success = await installOrchestrator.RunAsync(options, progress, CancellationToken.None).ConfigureAwait(true);
            _progress.IsIndeterminate = false;
            _progress.Value = success ? 100 : 0;
            if (success)
            {
                _status.Text = options.IsMainInstance
                    ? "Installation successful — opening management UI…"
                    : "Installation successful";
                ShowOnlyCloseButton();
                // Only a MAIN installation opens its management UI.
                if (options.IsMainInstance) OpenManagementUi(options.MgmtPort);
            }
            else
            {
                _status.Text = "Health check failed";
                if (installBtn is not null) installBtn.IsEnabled = true;
            }
        }
        catch (Core.Errors.FrameworkAlreadyInstalledException existing)
        {
            _progress.IsIndeterminate = false;
            _progress.Value = 0;
            _status.Text = "Framework " + existing.Version + " already installed";
            var choice = await ChoiceDialog.ShowAsync(this,
                "Framework already installed",
                $"Framework {existing.Version} is already installed at:\n\n" +
                $"{existing.InstallPath}\n\n" +
                "What would you like to do?",
                new[] { "Overwrite & Reinstall", "Choose another directory", "Cancel" });
            // Install comes back whatever the answer, so a cancelled choice can be retried; a
            // re-run disables it again.
            if (installBtn is not null) installBtn.IsEnabled = true;
            switch (choice)
            {
                case "Overwrite & Reinstall":
                    // The flag is set on the same options object and the install re-runs. A
                    // repeated exception shows this dialog again.
                    options.Framework.OverwriteExisting = true;
                    await RunInstallAsync(options);
                    break;
                case "Choose another directory":
                    var chosen = await PickInstallDirectoryAsync();
                    if (!string.IsNullOrWhiteSpace(chosen))
                    {
                        _installDir.Text = chosen;
                        // The new directory goes into both the box and the options, so the screen
                        // matches what was installed.
                        options.InstallDir = chosen;
                        await RunInstallAsync(options);
                    }
                    else
                    {
                        _status.Text = "Installation cancelled — no directory selected";
                    }
                    break;
                default:
                    _status.Text = "Installation cancelled";
                    break;
            }
        }
        catch (Exception ex)
        {
            _progress.IsIndeterminate = false;
            _progress.Value = 0;
            _status.Text = "Installation failed: " + ex.Message;
            if (installBtn is not null) installBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// After a successful install, swaps the wizard's navigation (Back / Install / Cancel)
    /// for a single "Close" button so the user can dismiss the installer.
    /// </summary>
    private void ShowOnlyCloseButton()
    {
        foreach (var name in new[] { "Back4", "InstallBtn", "Cancel4" })
        {
            if (this.FindControl<Button>(name) is { } button)
                button.IsVisible = false;
        }

        if (this.FindControl<Button>("CloseBtn") is { } closeButton)
        {
            closeButton.IsVisible = true;
            // Removing first keeps exactly one handler even if this runs more than once.
            closeButton.Click -= CloseBtn_Click;
            closeButton.Click += CloseBtn_Click;
        }
    }

    private void CloseBtn_Click(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Opens the just-installed MAIN instance's management UI (the Applications list) in the
    /// default browser. If the browser cannot be launched the installation is unchanged,
    /// only this convenience fails, and the user is pointed at the URL instead.
    /// </summary>
    private void OpenManagementUi(int mgmtPort)
    {
        var url = $"http://localhost:{mgmtPort}/Applications/Management/Applications";
        try
        {
            // UseShellExecute lets the OS open the URL in the default browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
                { UseShellExecute = true });
            _status.Text = $"Installation successful — management UI opened ({url}).";
        }
        catch (Exception ex)
        {
            _status.Text = $"Installation successful. Open the management UI manually: {url} ({ex.Message})";
        }
    }

    /// <summary>
    /// Opens a folder picker seeded with the directory already typed in the wizard so the
    /// user can re-pick a different install location. Returns null when cancelled or when
    /// the picker isn't available.
    /// </summary>
    private async Task<string?> PickInstallDirectoryAsync()
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null) return null;

        try
        {
            Avalonia.Platform.Storage.IStorageFolder? suggestedStart = null;
            // The picker starts at the nearest existing ancestor of the typed path, or with no
            // suggestion when none exists.
            var seed = _installDir.Text;
            while (!string.IsNullOrWhiteSpace(seed))
            {
                if (Directory.Exists(seed))
                {
                    suggestedStart = await topLevel.StorageProvider.TryGetFolderFromPathAsync(new Uri(seed));
                    break;
                }
                seed = Path.GetDirectoryName(seed);
            }
            var options = new Avalonia.Platform.Storage.FolderPickerOpenOptions
            {
                Title = "Select a different install directory",
                AllowMultiple = false,
                SuggestedStartLocation = suggestedStart
            };
            var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(options);
            // A cancelled picker gives an empty list and so null.
            return folders.FirstOrDefault()?.Path?.LocalPath;
        }
        catch (Exception ex)
        {
            _status.Text = $"Could not open folder picker ({ex.Message}).";
            return null;
        }
    }

    private Setup.Core.Services.InstallationOptions? BuildOptionsFromWizard()
    {
        // Unlike live validation, no probe argument is passed here.
        var options = SnapshotOptions();

        // Resolve + report every problem at once (core input rules and ports for THIS
        // install) — never short-circuit on one error.
        var allValid = RunCoreValidation(options, out var errors);
        var blocking = ExemptSelfOwnedPorts(errors, options);
        // Only blocks when the core reports invalid input and something is left after the
        // exemption. If every error was a port this install frees itself, the install proceeds.
        if (!allValid && blocking.Count > 0)
        {
            ClearFieldErrors();
            ApplyErrors(blocking);
            _status.Text = "Fix the highlighted fields before installing: "
                + string.Join(" · ", blocking.Select(e => e.Field + ": " + e.Message));
            _tabs.SelectedIndex = 2;
            return null;
        }

        // Directory usable with detailed message (existing dir accepted, writability probed).
        if (!ValidateInstallDir())
        {
            _status.Text = "Install directory unusable: " + _installDirValidation.Text;
            _tabs.SelectedIndex = 2;
            return null;
        }

        // Re-normalize the regional fields so the orchestrator receives the canonical values
        // rather than the raw text.
        if (!RegionalInstallDefaults.TryNormalize(
                options.TimeZoneId, options.Locale, options.CountryCode, options.TemporalStorageMode,
                out var timeZoneId, out var locale, out var country, out var storageMode, out var regionalError))
        {
            _regionalValidation.Text = regionalError;
            _status.Text = "Fix the regional settings before installing.";
            _tabs.SelectedIndex = 2;
            return null;
        }
        _regionalValidation.Text = string.Empty;
        // The canonical regional values replace the raw text before they reach the orchestrator.
        options.TimeZoneId = timeZoneId;
        options.Locale = locale;
        options.CountryCode = country;
        options.TemporalStorageMode = storageMode;

        // The status shows the resolved ports, including any defaults filled in for blank boxes.
        _status.Text = $"Ports: app={options.AppPort} workflow={options.WorkflowPort} management={options.MgmtPort}";
        return options;
    }

    private string EnvFromRadios()
    {
        var prod = this.FindControl<RadioButton>("EnvProd");
        var dev = this.FindControl<RadioButton>("EnvDev");
        var test = this.FindControl<RadioButton>("EnvTest");
        if (dev?.IsChecked == true) return "Development";
        if (test?.IsChecked == true) return "Test";
        // Production when neither Development nor Test is checked.
        return "Production";
    }

    protected override async void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        var browseBtn = this.FindControl<Button>("BrowseBtn")!;
        browseBtn.Click += async (_, __) =>
        {
            var top = TopLevel.GetTopLevel(this);
            if (top is null) return;
            try
            {
                // Seed the folder picker at the directory already typed in the wizard (or its
                // closest existing ancestor) so the user lands in the right place.
                Avalonia.Platform.Storage.IStorageFolder? suggestedStart = null;
                var seed = _installDir.Text;
                while (!string.IsNullOrWhiteSpace(seed))
                {
                    if (Directory.Exists(seed))
                    {
                        suggestedStart = await top.StorageProvider.TryGetFolderFromPathAsync(new Uri(seed));
                        break;
                    }
                    seed = Path.GetDirectoryName(seed);
                }
                var options = new Avalonia.Platform.Storage.FolderPickerOpenOptions
                {
                    Title = "Select install directory",
                    AllowMultiple = false,
                    SuggestedStartLocation = suggestedStart
                };
                var folders = await top.StorageProvider.OpenFolderPickerAsync(options);
                var chosen = folders.FirstOrDefault()?.Path?.LocalPath;
                if (!string.IsNullOrWhiteSpace(chosen)) _installDir.Text = chosen;
            }
            catch (Exception ex)
            {
                // The folder dialog can fail on some platforms; never let that bubble onto the
                // UI thread. The user can type the path instead.
                _status.Text = "Could not read the selected folder (" + ex.Message
                    + "). Type the install path directly — it will be created during install.";
            }
        };
    }

    /// <summary>Stand-in probe for live validation: accepts any URL without network access.</summary>
    private sealed class DeferredMainProbe : Setup.Core.Input.IMainInstanceProbe
    {
        /// <summary>
        /// Stateless, so one shared instance serves every live check.
        /// </summary>
        internal static readonly DeferredMainProbe Instance = new DeferredMainProbe();

        /// <summary>
        /// Always reports success with the URL unchanged, so live validation can only surface URL
        /// shape errors, never reachability.
        /// </summary>
        public Setup.Core.Input.MainProbeResult Probe(string url)
            => new Setup.Core.Input.MainProbeResult { Ok = true, ResolvedServiceUrl = url };
    }
}
