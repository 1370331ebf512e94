using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Setup.UI;

[assembly: AvaloniaTestApplication(typeof(Setup.Tests.UI.TestAppBuilder))]

namespace Setup.Tests.UI;

public static class TestAppBuilder
{
    /// <summary>
    /// The assembly attribute above makes every AvaloniaFact start from this builder; Skia does the
    /// drawing rather than the headless stub renderer.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

/// <summary>Answers each ChoiceDialog that opens with the next of the given choices, and records its title.</summary>
internal sealed class DialogAnswers : IDisposable
{
    private readonly Queue<string> _answers;
    private readonly IDisposable _subscription;

    public DialogAnswers(params string[] answers)
    {
        _answers = new Queue<string>(answers);
        // The class handler fires for every ChoiceDialog that opens while the subscription lives.
        // Answers are consumed in order: Dequeue throws if more dialogs open than answers were
        // given, and First throws if no button's content equals the answer exactly.
        _subscription = Window.WindowOpenedEvent.AddClassHandler<ChoiceDialog>((dialog, _) =>
        {
            Titles.Add(dialog.Title ?? string.Empty);
            var answer = _answers.Dequeue();
            var button = dialog.GetLogicalDescendants().OfType<Button>().First(b => (string?)b.Content == answer);
            // The click is posted rather than raised inline, so it runs after the open handler
            // returns.
            Dispatcher.UIThread.Post(() => Wizard.Click(button));
        });
    }

    public List<string> Titles { get; } = new();

    /// <summary>
    /// Removing the handler stops dialogs in later tests from being answered by this queue.
    /// </summary>
    public void Dispose() => _subscription.Dispose();
}

internal static class Wizard
{
    public static MainWindow Open()
    {
        TestSupport.UseStubs();
        var window = new MainWindow();
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>
    /// A wrong name comes back as null and fails at first use, not here.
    /// </summary>
    public static T Get<T>(this Window window, string name) where T : Control => window.FindControl<T>(name)!;

    public static void Click(Button button)
    {
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Each interaction is followed by a dispatcher pump so handlers and bindings it triggered
        // have already run when the caller checks the result.
        Dispatcher.UIThread.RunJobs();
    }

    public static void Click(this Window window, string button) => Click(window.Get<Button>(button));

    public static void Type(this Window window, string box, string text)
    {
        window.Get<TextBox>(box).Text = text;
        Dispatcher.UIThread.RunJobs();
    }

    public static string Text(this Window window, string block) => window.Get<TextBlock>(block).Text ?? string.Empty;

    /// <summary>
    /// The test body runs on the UI thread, so each poll pumps the dispatcher to let posted
    /// continuations of async wizard work proceed. It checks every 50 ms and once more after the
    /// deadline.
    /// </summary>
    public static async Task<bool> WaitFor(Func<bool> condition, int timeoutMs)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < deadline)
        {
            Dispatcher.UIThread.RunJobs();
            if (condition()) return true;
            await Task.Delay(50);
        }
        Dispatcher.UIThread.RunJobs();
        return condition();
    }

    /// <summary>Welcome → EULA (accepted) → Settings.</summary>
    public static void ToSettings(this Window window)
    {
        window.Click("Next1");
        window.Get<CheckBox>("AcceptEula").IsChecked = true;
        window.Click("Next2");
    }

    /// <summary>
    /// Ports are taken in order App, Workflow, Mgmt, so at least three are needed.
    /// </summary>
    public static void Settings(this Window window, string installDir, string title, bool main, params int[] ports)
    {
        window.Type("InstallDir", installDir);
        window.Type("InstanceName", title);
        window.Get<CheckBox>("IsMain").IsChecked = main;
        window.Type("AppPort", ports[0].ToString());
        window.Type("WorkflowPort", ports[1].ToString());
        window.Type("MgmtPort", ports[2].ToString());
        Dispatcher.UIThread.RunJobs();
    }
}

public class WizardTests
{
    [AvaloniaFact]
    public void TheWizardWalksFromWelcomeThroughTheEulaGate()
    {
        var window = Wizard.Open();
        var tabs = window.Get<TabControl>("WizardTabs");
        Assert.Equal(0, tabs.SelectedIndex);

        window.Click("Next1");
        Assert.Equal(1, tabs.SelectedIndex);
        Assert.Contains("LICENSE AGREEMENT", window.Get<TextBox>("EulaBox").Text);
        // Next2 stays disabled until the EULA box is ticked.
        Assert.False(window.Get<Button>("Next2").IsEnabled);
        window.Get<CheckBox>("AcceptEula").IsChecked = true;
        Dispatcher.UIThread.RunJobs();
        Assert.True(window.Get<Button>("Next2").IsEnabled);
        window.Click("Next2");
        Assert.Equal(2, tabs.SelectedIndex);

        // Cancel on the settings page closes the window, which the test sees as it no longer being
        // visible.
        window.Click("Cancel3");
        Assert.False(window.IsVisible);
    }

    [AvaloniaFact]
    public void EachBadFieldShowsItsMessageUntilFixedAndTheSummaryShowsNormalizedValues()
    {
        var window = Wizard.Open();
        window.ToSettings();
        // All three ports are held together while chosen, so they are distinct.
        var ports = TestSupport.FreePorts(3);
        var dir = TestSupport.TempDir();
        // This listener stays bound for the whole test so its port can trigger the "in use"
        // message.
        using var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var held = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        try
        {
            window.Settings(dir, "Acme", true, ports);

            window.Type("InstallDir", "relative/dir");
            Assert.Contains("not an absolute path", window.Text("InstallDirValidation"));
            window.Type("InstallDir", dir);
            Assert.Equal("", window.Text("InstallDirValidation"));

            window.Get<CheckBox>("IsMain").IsChecked = false;
            Dispatcher.UIThread.RunJobs();
            Assert.Contains("needs the MAIN instance URL", window.Text("MainUrlValidation"));
            window.Get<CheckBox>("IsMain").IsChecked = true;
            Dispatcher.UIThread.RunJobs();
            Assert.Equal("", window.Text("MainUrlValidation"));

            // 80 falls below the 1024-65535 range the validator accepts.
            window.Type("AppPort", "80");
            Assert.Contains("1024-65535", window.Text("AppPortValidation"));
            window.Type("AppPort", held.ToString());
            Assert.Contains("in use", window.Text("AppPortValidation"));
            window.Type("AppPort", ports[0].ToString());
            Assert.Equal("", window.Text("AppPortValidation"));

            window.Type("TimeZoneId", "Mars/Olympus");
            Assert.StartsWith("Time zone:", window.Text("RegionalValidation"));
            // A Windows zone id is accepted and the summary reports it as Europe/Berlin. The
            // locale and country are upper-cased in the summary, and index 1 of the storage mode
            // box shows up as ServerLocal.
            window.Type("TimeZoneId", "W. Europe Standard Time");
            Assert.Equal("", window.Text("RegionalValidation"));
            window.Type("Locale", "tr-tr");
            window.Type("CountryCode", "tr");
            window.Get<ComboBox>("TemporalStorageMode").SelectedIndex = 1;

            window.Click("Next3");
            Assert.Equal(3, window.Get<TabControl>("WizardTabs").SelectedIndex);
            var summary = window.Text("Summary");
            Assert.Contains("TimeZone: Europe/Berlin", summary);
            Assert.Contains("Locale: tr-TR", summary);
            Assert.Contains("Country: TR", summary);
            Assert.Contains("InstantStorage: ServerLocal", summary);
        }
        finally
        {
            listener.Stop();
            Directory.Delete(dir, true);
        }
    }

    [AvaloniaFact]
    public async Task ASecondaryIsVerifiedAgainstItsMainAndAnUnreachableUrlStaysOnSettings()
    {
        var mainPorts = TestSupport.FreePorts(3);
        // The stub host's port is fixed to mainPorts[0] so the AppPort it reports matches where it
        // listens; the `Lorsalin__` variables map onto the `Lorsalin` configuration section.
        using var main = new StubServer(new[] { "host", "ApplicationService" }, new Dictionary<string, string>
        {
            ["Lorsalin__InstanceName"] = "HQ",
            ["Lorsalin__IsMainInstance"] = "true",
            ["Lorsalin__AppPort"] = mainPorts[0].ToString(),
            ["Lorsalin__MgmtPort"] = mainPorts[2].ToString(),
        }, mainPorts[0]);
        var dir = TestSupport.TempDir();
        try
        {
            var window = Wizard.Open();
            window.ToSettings();
            window.Settings(dir, "Branch", false, TestSupport.FreePorts(3));
            var tabs = window.Get<TabControl>("WizardTabs");

            // A port just released has nothing listening, so the probe fails and the wizard stays
            // on tab 2.
            window.Type("MainUrl", $"http://127.0.0.1:{TestSupport.FreePort()}");
            window.Click("Next3");
            Assert.True(await Wizard.WaitFor(() => window.Text("MainUrlProbeResult").StartsWith("No answer from"), 15000));
            Assert.Equal(2, tabs.SelectedIndex);

            window.Type("MainUrl", main.BaseUrl);
            window.Click("Next3");
            // The probe runs asynchronously, so the test waits for the tab switch instead of
            // checking right after the click.
            Assert.True(await Wizard.WaitFor(() => tabs.SelectedIndex == 3, 15000));
            Assert.StartsWith("MAIN verified: HQ", window.Text("MainUrlProbeResult"));
            Assert.Contains("MainUrl: " + main.BaseUrl, window.Text("Summary"));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [AvaloniaFact]
    public async Task InstallSucceedsAndAReinstallRemovesTheInstanceAndOverwritesTheFramework()
    {
        // Declared first so it is disposed last, after the dialog handler. It removes this title's
        // units and processes, plus the account and polkit rule if the test created them.
        using var machine = new InstallCleanup();
        var release = Payloads.Make("v1.0.0");
        var besideProgram = Path.Combine(AppContext.BaseDirectory, "payload.zip");
        // The release zip goes into the test's base directory as payload.zip and is deleted again
        // in finally.
        File.Copy(Path.Combine(release, "payload.zip"), besideProgram, overwrite: true);
        var ports = TestSupport.FreePorts(3);
        try
        {
            var first = Wizard.Open();
            first.ToSettings();
            first.Settings(machine.InstallDir, machine.Title, true, ports);
            first.Click("Next3");
            first.Click("InstallBtn");
            Assert.True(await Wizard.WaitFor(() => first.Text("Status").StartsWith("Installation successful"), 90000), first.Text("Status"));
            Assert.True(first.Get<Button>("CloseBtn").IsVisible);
            // After a successful install only Close remains; Install, Back and Cancel are hidden.
            Assert.False(first.Get<Button>("InstallBtn").IsVisible || first.Get<Button>("Back4").IsVisible || first.Get<Button>("Cancel4").IsVisible);

            // Six answers cover two install runs of three dialogs each. The first run removes the
            // instance, keeps files, then cancels at the framework prompt. The second repeats the
            // first two answers and overwrites the framework.
            using var answers = new DialogAnswers("Remove & reinstall", "Keep files", "Cancel", "Remove & reinstall", "Keep files", "Overwrite & Reinstall");
            var again = Wizard.Open();
            again.ToSettings();
            again.Settings(machine.InstallDir, machine.Title, true, ports);
            // The settings page already flags the existing instance before any install is
            // attempted.
            Assert.Contains("already installed", again.Text("InstanceValidation"));
            again.Click("Next3");
            again.Click("InstallBtn");
            Assert.True(await Wizard.WaitFor(() => again.Text("Status") == "Installation cancelled", 90000), again.Text("Status"));
            // After the cancelled run, Install is enabled again so the second run can start.
            Assert.True(again.Get<Button>("InstallBtn").IsEnabled);
            again.Click("InstallBtn");
            Assert.True(await Wizard.WaitFor(() => again.Text("Status").StartsWith("Installation successful"), 90000), again.Text("Status"));
            var titles = new[] { "Instance already installed", "Delete files?", "Framework already installed" };
            Assert.Equal(titles.Concat(titles), answers.Titles);
            // After the reinstall, exactly three unit files exist for this title.
            Assert.Equal(3, InstallCleanup.Units(machine.Title).Length);
        }
        finally
        {
            File.Delete(besideProgram);
            Directory.Delete(release, true);
        }
    }

    [AvaloniaFact]
    public async Task SignInShowsTheSignedInEmail()
    {
        using var idm = new StubServer(new[] { "idm", "--email", "ada@lorsalin.example" });
        var settings = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        var shipped = File.ReadAllText(settings);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", Path.Combine(TestSupport.RepoRoot, "stubs", "browser") + Path.PathSeparator + path);
        try
        {
            // The shipped appsettings.json is overwritten to point IdmTokenBaseUrl at the stub,
            // and its original text is written back in finally. The doubled braces are literal
            // braces in the interpolated string.
            File.WriteAllText(settings, $"{{ \"IdmTokenBaseUrl\": \"{idm.BaseUrl}\" }}");
            var window = Wizard.Open();
            window.ToSettings();
            window.Click("SignInBtn");
            Assert.True(await Wizard.WaitFor(() => window.Text("SignInStatus").StartsWith("Signed in"), 30000), window.Text("SignInStatus"));
            Assert.Equal("Signed in as ada@lorsalin.example", window.Text("SignInStatus"));
        }
        finally
        {
            File.WriteAllText(settings, shipped);
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
