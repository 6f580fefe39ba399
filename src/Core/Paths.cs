/*
 * Computes every on-disk location the agent uses and keeps a single running agent per user
 * session. Paths puts data under local app data and credentials under the user profile, or
 * everything under RootOverride when a test sets it. SingleInstance tries to claim a named mutex
 * when it is constructed. Only the holder listens on a per-user, per-session named pipe for the
 * one-line commands that later launches send.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace DalraRo.Core;

/// <summary>
/// Locations on disk. Nothing here is roaming data.
/// </summary>
internal static class Paths
{
    private static string LocalAppData =>
        Environment.GetEnvironmentVariable("LOCALAPPDATA")
        ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>Test hook: when set, everything lives under this directory.</summary>
    internal static string? RootOverride { get; set; }

    /// <summary>
    /// Paths are computed on every read, so setting RootOverride affects paths read afterwards.
    /// </summary>
    public static string DataDir =>
        RootOverride is { } r ? Path.Combine(r, "data") : Path.Combine(LocalAppData, "dalraro");

    public static string EventsDb => Path.Combine(DataDir, "events.db");
    public static string BlocklistFile => Path.Combine(DataDir, "blocklist.json");
    public static string SettingsFile => Path.Combine(DataDir, "agent-settings.json");
    public static string StateFile => Path.Combine(DataDir, "agent-state.json");
    public static string LogsDir => Path.Combine(DataDir, "logs");
    public static string WebViewDataDir => Path.Combine(DataDir, "webview2");

    public static string CredDir =>
        RootOverride is { } r ? Path.Combine(r, "credentials") : Path.Combine(Home, ".secrets");

    public static string TokenBlob => Path.Combine(CredDir, "tally-token.bin");
    public static string TokenPlain => Path.Combine(CredDir, "tally-token.txt");
    public static string ConsentFile => Path.Combine(CredDir, "tally-consent.json");
    public static string DeviceFile => Path.Combine(CredDir, "tally-device.json");

    /// <summary>Point this computer at a different Bowl. Optional: absent, the default is used.</summary>
    public static string BowlEnvFile => Path.Combine(CredDir, "tally-bowl.env");

    public static string HomeTallyDir =>
        RootOverride is { } r ? Path.Combine(r, "home") : Path.Combine(Home, "dalraro");

    public static string DeadLetterDir => Path.Combine(HomeTallyDir, "deadletter");

    public static void EnsureDataDirs()
    {
        Directory.CreateDirectory(DataDir);
        Directory.CreateDirectory(LogsDir);
    }
}

/// <summary>
/// One agent per user session. A later launch can signal the first instance
/// over a named pipe instead of running duplicate capture loops.
/// </summary>
internal sealed class SingleInstance : IDisposable
{
    private const string MutexName = @"Local\DalraRo.Agent";

    private readonly Mutex _mutex;

    /// <summary>
    /// The user name and session id keep two users, or two sessions of one user, from reaching each
    /// other's listener.
    /// </summary>
    private static string PipeName =>
        $"DalraRo.Agent.{Environment.UserName}.{System.Diagnostics.Process.GetCurrentProcess().SessionId}";

    public bool IsPrimary { get; }

    public SingleInstance()
    {
        _mutex = new Mutex(initiallyOwned: true, MutexName, out var createdNew);
        IsPrimary = createdNew;
        // When the mutex already existed, a zero wait tries to take it without blocking. If its
        // previous owner exited without releasing it, the abandoned mutex counts as acquired.
        if (!createdNew)
        {
            // Mutexes are reentrant, so a re-created instance in the same
            // process owns it at once.
            try { IsPrimary = _mutex.WaitOne(0); }
            catch (AbandonedMutexException) { IsPrimary = true; }
        }
    }

    public event Action<string>? CommandReceived;

    /// <summary>Listen for commands from later launches. No-op unless this is the primary instance.</summary>
    public void Listen()
    {
        if (!IsPrimary) return;
        // A background loop serves one connection at a time and reads one trimmed line from each;
        // an empty line raises no event.
        _ = Task.Run(async () =>
        {
            while (!_cts.IsCancellationRequested)
            {
                try
                {
                    // A fresh server stream is made per connection. CurrentUserOnly limits clients
                    // to the same account.
                    var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                    try
                    {
                        await server.WaitForConnectionAsync(_cts.Token);
                        using var reader = new StreamReader(server, System.Text.Encoding.UTF8);
                        var message = (await reader.ReadLineAsync(_cts.Token))?.Trim();
                        if (!string.IsNullOrEmpty(message)) CommandReceived?.Invoke(message);
                    }
                    finally { await server.DisposeAsync(); }
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    Log.Warn("ipc: " + ex.Message);
                    // Other errors are logged and retried after half a second, so a repeating
                    // failure does not spin.
                    await Task.Delay(500);
                }
            }
        });
    }

    /// <summary>
    /// Dispose cancels this, which ends the listening loop through OperationCanceledException.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>Ask an already-running instance to act.</summary>
    public static bool Send(string command, int timeoutMs = 3000)
    {
        // Returns false on any failure, including no listener accepting within timeoutMs. The
        // writer emits no byte-order mark, so the line read by the listener starts with the
        // command itself.
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            client.Connect(timeoutMs);
            using var writer = new StreamWriter(client, new System.Text.UTF8Encoding(false));
            writer.WriteLine(command);
            writer.Flush();
            return true;
        }
        catch { return false; }
    }

    public void Dispose()
    {
        _cts.Cancel();
        // Only the primary instance holds the mutex, so only it releases it.
        if (IsPrimary)
        {
            try { _mutex.ReleaseMutex(); } catch { }
        }
        _mutex.Dispose();
    }
}
