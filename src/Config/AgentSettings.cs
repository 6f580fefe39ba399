using System.Globalization;
using System.Text.Json;
using DalraRo.Core;

namespace DalraRo.Config;

/// <summary>
/// User preferences (agent-settings.json).
/// </summary>
internal sealed class AgentSettings
{
    private static readonly object Gate = new();
    private static AgentSettings? _current;

    public bool AutoUpdate { get; set; } = true;
    public int SyncIntervalMinutes { get; set; } = 5;
    public double SampleIntervalSeconds { get; set; } = 5.0;
    public double AfkThresholdSeconds { get; set; } = 180;
    public bool Notifications { get; set; } = true;
    public string NudgeAt { get; set; } = "17:45";
    public string? LastNudge { get; set; }
    public bool QuitByUser { get; set; }

    /// <summary>0 = turn off. An away stretch is offered once it has lasted this long.</summary>
    public int AwayPromptMinutes { get; set; } = 10;

    public string? UpdateUrl { get; set; }

    /// <summary>Admin base URL. Overrides the built-in default.</summary>
    public string? AdminUrl { get; set; }

    /// <summary>
    /// Set once the browser companion has been paired with this computer.
    /// </summary>
    public bool CompanionPaired { get; set; }

    public static AgentSettings Current
    {
        // Loaded lazily once; after that, only Save replaces the shared instance.
        get { lock (Gate) return _current ??= Load(); }
    }

    public static AgentSettings Load()
    {
        try
        {
            if (File.Exists(Paths.SettingsFile))
            {
                // A file holding JSON null deserializes to null and falls back to defaults, as
                // does unreadable JSON.
                var loaded = JsonSerializer.Deserialize<AgentSettings>(File.ReadAllText(Paths.SettingsFile), Json.Web);
                if (loaded is not null) return loaded.Sanitized();
            }
        }
        catch (Exception ex)
        {
            Log.Warn("settings unreadable, using defaults: " + ex.Message);
        }
        return new AgentSettings();
    }

    public void Save()
    {
        lock (Gate)
        {
            // Sanitized clamps this instance in place, so the values kept in memory match those
            // written.
            Json.WriteAtomic(Paths.SettingsFile, JsonSerializer.Serialize(Sanitized(), Json.Web));
            _current = this;
        }
    }

    private AgentSettings Sanitized()
    {
        // Out-of-range values are pulled to the nearest bound, e.g. a sync interval of 0 becomes 1
        // and 500 becomes 120.
        SyncIntervalMinutes = Math.Clamp(SyncIntervalMinutes, 1, 120);
        SampleIntervalSeconds = Math.Clamp(SampleIntervalSeconds, 1, 60);
        AfkThresholdSeconds = Math.Clamp(AfkThresholdSeconds, 30, 3600);
        AwayPromptMinutes = Math.Clamp(AwayPromptMinutes, 0, 240);
        return this;
    }

    /// <summary>
    /// Only a two-digit "HH:mm" form parses; "5:45" yields null.
    /// </summary>
    public TimeSpan? NudgeTime =>
        TimeSpan.TryParseExact(NudgeAt ?? "", "hh\\:mm", CultureInfo.InvariantCulture, out var t) ? t : null;

    public DateOnly? LastNudgeDay =>
        DateOnly.TryParseExact(LastNudge ?? "", "yyyy-MM-dd", out var d) ? d : null;

    /// <summary>
    /// Order: the settings file, then the environment, then the built-in metadata. Blank values
    /// count as unset.
    /// </summary>
    public string? EffectiveUpdateUrl =>
        Nz(UpdateUrl) ?? Nz(Environment.GetEnvironmentVariable("DALRARO_UPDATE_URL"))
        ?? AppInfo.Metadata("TallyUpdateUrl");

    public string? EffectiveAdminUrl =>
        (Nz(AdminUrl) ?? Nz(Environment.GetEnvironmentVariable("TALLY_ADMIN_URL"))
        ?? AppInfo.Metadata("TallyAdminUrl"))?.TrimEnd('/');

    private static string? Nz(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}

/// <summary>
/// Where this computer uploads. One file, inside the credentials folder, the
/// same place as the token. Order: the environment, then the file, then the default.
/// </summary>
internal static class BowlConfig
{
    /// <summary>What a fresh install uploads to, absent anything else.</summary>
    public static string DefaultUrl { get; } =
        AppInfo.Metadata("TallyBowlUrl")?.Trim().TrimEnd('/') ?? "https://bowl.example";

    /// <summary>
    /// Environment → the saved file → the default. The environment outranks the
    /// file, so a test or a script can point one run at a different Bowl
    /// without editing the file.
    /// </summary>
    public static string Resolve()
    {
        // A blank or whitespace-only variable is ignored and the file is read instead.
        var env = Environment.GetEnvironmentVariable("DALRARO_BOWL_URL")?.Trim();
        if (!string.IsNullOrEmpty(env)) return env.TrimEnd('/');

        return ReadEnvFile(Paths.BowlEnvFile).GetValueOrDefault("DALRARO_BOWL_URL")?.Trim()
            is { Length: > 0 } url
            ? url.TrimEnd('/') : DefaultUrl;
    }

    /// <summary>
    /// Point this computer at a different Bowl.
    /// </summary>
    public static void Save(string url)
    {
        // Trailing slashes are removed before validation, so the stored URL never ends in '/'.
        url = url.Trim().TrimEnd('/');
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http"))
        {
            throw new ArgumentException("Upload URL must be an http(s) address.");
        }
        // Plain http is refused; loopback is allowed for local development only.
        if (uri.Scheme == "http" && !uri.IsLoopback)
            throw new ArgumentException("Upload URL must use https (http is only allowed for localhost).");

        // The file is rewritten whole, so anything else it held is lost.
        Json.WriteAtomic(Paths.BowlEnvFile, "DALRARO_BOWL_URL=" + url + "\n");
        Log.Info("bowl url set: " + url);
    }

    /// <summary>
    /// KEY=value lines, # comments.
    /// </summary>
    private static Dictionary<string, string> ReadEnvFile(string path)
    {
        var values = new Dictionary<string, string>();
        try
        {
            if (!File.Exists(path)) return values;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                var eq = line.IndexOf('=');
                // A line with no '=' or with an empty key is skipped.
                if (eq <= 0) continue;
                var v = line[(eq + 1)..].Trim();
                // A value may be quoted; the quotes are not part of it.
                if (v.Length >= 2 && (v[0] is '"' or '\'') && v[^1] == v[0]) v = v[1..^1];
                // A later duplicate key overwrites an earlier one.
                values[line[..eq].Trim()] = v;
            }
        }
        catch (Exception ex) { Log.Warn("bowl config unreadable, using the default: " + ex.Message); }
        return values;
    }
}
