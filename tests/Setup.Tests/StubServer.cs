/*
 * Starts the stubs assembly under `dotnet` as a child process, passing the given role arguments, a
 * `--urls` loopback address and any extra environment variables. The constructor returns only once
 * the chosen port accepts TCP connections; disposal kills the whole process tree. `Lines` gathers
 * reported strings under a lock so a test can read them back as an array or as newline-joined
 * text.
 */
using System.Diagnostics;
using System.Net.Sockets;

namespace Setup.Tests;

/// <summary>Runs stubs/Lorsalin.Stubs in one role on a free loopback port for the life of a test.</summary>
internal sealed class StubServer : IDisposable
{
    /// <summary>The built stand-in beside this test build (same configuration).</summary>
    public static readonly string StubsBin = Path.Combine(TestSupport.RepoRoot, "stubs", "Lorsalin.Stubs", "bin",
        AppContext.BaseDirectory.Contains($"{Path.DirectorySeparatorChar}Release{Path.DirectorySeparatorChar}") ? "Release" : "Debug",
        "net10.0");

    private readonly Process _process;

    public StubServer(string[] args, IDictionary<string, string>? environment = null, int? port = null)
    {
        // A caller-supplied port wins; otherwise a loopback port the OS just handed out and
        // released is used.
        Port = port ?? TestSupport.FreePort();
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(StubsBin, "Lorsalin.Stubs.dll"));
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        psi.ArgumentList.Add("--urls");
        psi.ArgumentList.Add(BaseUrl);
        foreach (var (key, value) in environment ?? new Dictionary<string, string>())
            psi.Environment[key] = value;
        _process = Process.Start(psi)!;
        // The empty handlers plus the two Begin…ReadLine calls keep reading the redirected stdout
        // and stderr, so the child does not stall on a full pipe buffer.
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        // Readiness means a TCP connect succeeds, polled every 100 ms for up to 20 s; on timeout
        // the child is killed before the exception is thrown.
        if (!TestSupport.WaitUntil(() => IsListening(Port), 20000))
        {
            Dispose();
            throw new InvalidOperationException($"stand-in {string.Join(' ', args)} did not listen on {Port}");
        }
    }

    public int Port { get; }

    public string BaseUrl => $"http://127.0.0.1:{Port}";

    /// <summary>
    /// A refused or failed connection surfaces as SocketException and yields false.
    /// </summary>
    public static bool IsListening(int port)
    {
        try
        {
            using var client = new TcpClient();
            client.Connect("127.0.0.1", port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        // Kill throws InvalidOperationException when the process has already exited, which is
        // ignored; the exit wait is capped at 5 s.
        try { _process.Kill(entireProcessTree: true); _process.WaitForExit(5000); } catch (InvalidOperationException) { }
        _process.Dispose();
    }
}

/// <summary>Collects progress lines synchronously, unlike Progress&lt;T&gt;.</summary>
internal sealed class Lines : IProgress<string>
{
    private readonly List<string> _lines = new();

    /// <summary>
    /// Reports can arrive from other threads, so adds and snapshots share the same lock.
    /// </summary>
    public void Report(string value) { lock (_lines) _lines.Add(value); }

    public string[] All { get { lock (_lines) return _lines.ToArray(); } }

    public string Text => string.Join("\n", All);
}
