using System.Text;
using DalraRo.Capture;
using DalraRo.Config;
using DalraRo.Core;
using DalraRo.Storage;
using DalraRo.Sync;
using DalraRo.Updates;

namespace DalraRo.UI;

/// <summary>
/// Plain-text diagnostics report: version and machine, identity and settings, capture state, the last sync,
/// the local backlog, the phone and update state, one labelled row per line.
/// </summary>
internal static class Diagnostics
{
    /// <summary>
    /// Each call reads fresh state, so the report is a point-in-time picture; nothing is cached
    /// between calls.
    /// </summary>
    public static string Build(TrayApp app)
    {
        var sb = new StringBuilder();
        // Keys are left-padded to 18 characters so values line up; a longer key pushes its value
        // right instead of truncating.
        void Row(string k, object v) => sb.AppendLine($"{k,-18} {v}");

        // A NotInstalled update stage is taken to mean the app is running outside an install, so
        // it is labelled a dev build.
        Row("tally.cat", $"{AppInfo.Version} ({(app.Updates.Snapshot().Stage == UpdateStage.NotInstalled ? "dev build" : "installed")})");
        Row("exe", AppInfo.ExePath);
        Row("os", $"{Environment.OSVersion} ({(Environment.Is64BitOperatingSystem ? "x64" : "x86")})");
        Row("machine", Environment.MachineName);
        Row("time", DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"));
        sb.AppendLine();

        // The load status is kept so a missing token row can say why it failed rather than just
        // "none".
        var bearer = TokenStore.TryLoad(out var loadStatus);
        Row("consent", Consent.GetMode() ?? "(not chosen)");
        // Only the token prefix goes into the report, never the whole bearer.
        Row("token", bearer == null ? $"none: {loadStatus}" : TokenStore.Prefix(bearer));
        Row("device", DeviceId.Get());
        Row("bowl", BowlConfig.Resolve());
        Row("admin", AgentSettings.Current.EffectiveAdminUrl ?? "(not set)");
        Row("autostart", AutoStart.IsEnabled);
        sb.AppendLine();

        var c = app.Sampler.Snapshot();
        Row("capture", $"{c.State}{(c.PausedUntil is { } until ? $" until {until:t}" : "")}");
        // A null LastTick leaves the time blank rather than failing.
        Row("samples", $"{c.Samples} ({c.RowsWritten} rows) · last {c.LastTick?.ToLocalTime():HH:mm:ss} · {c.LastSampleMs:0} ms");
        Row("blocklist", c.BlocklistFailed ? "FAILED (fail-closed: redacting all)" : "ok");
        if (c.LastError != null) Row("capture error", c.LastError);

        // What the most recent sync said, if there was one this session.
        var last = app.Sync.Last;
        Row("last sync", last != null ? $"{last.Outcome} at {last.At.ToLocalTime():HH:mm:ss}: {last.Message}" : "(none this session)");

        // The database itself—the part that says how stuck we are.
        try
        {
            // Reading the database can throw, so a failure becomes a row instead of losing the
            // whole report.
            var (pending, grown, dead, size) = StatusQueries.Backlog();
            // Integer division: a 1536-byte file shows as 1 KB.
            Row("backlog", $"{pending} pending · {grown} grown · {dead} dead-lettered rows · db {size / 1024} KB");
        }
        catch (Exception ex) { Row("backlog", $"unreadable: {ex.Message}"); }

        // Queue files that were set aside as dead letters.
        Row("dead-letter files", DeadLetter.Count());

        Row("phone", app.Presence.Describe());

        var snap = app.Updates.Snapshot();
        Row("updates", $"{snap.Stage} · feed {snap.Feed ?? "(none)"} · auto {AgentSettings.Current.AutoUpdate}");
        if (snap.AvailableVersion != null) Row("available", snap.AvailableVersion);
        if (snap.Error != null) Row("update error", snap.Error);

        return sb.ToString();
    }
}
