using DalraRo.Config;
using DalraRo.Core;
using Velopack;

namespace DalraRo.Updates;

internal enum UpdateStage { NotInstalled, Checking, UpToDate, Available, Ready, Failed }

/// <summary>
/// Checks the update feed once at start; with AutoUpdate on, downloads a newer version and
/// applies it when the agent exits.
/// </summary>
internal sealed class Updater
{
    public sealed record Status(UpdateStage Stage, string? Feed, string? AvailableVersion, string? Error);

    private readonly UpdateManager _manager;
    private volatile Status _status;

    public Updater()
    {
        var feed = AgentSettings.Current.EffectiveUpdateUrl;
        _manager = feed is null ? new UpdateManager(new UpdateOptions()) : new UpdateManager(feed);
        _status = new(_manager.IsInstalled ? UpdateStage.Checking : UpdateStage.NotInstalled, feed, null, null);
    }

    public Status Snapshot() => _status;

    public async Task CheckAsync(CancellationToken ct)
    {
        if (_status.Stage == UpdateStage.NotInstalled) return;
        try
        {
            if (_status.Feed is null) throw new InvalidOperationException("no update feed is set");
            var info = await _manager.CheckForUpdatesAsync();
            if (info is null) { _status = _status with { Stage = UpdateStage.UpToDate }; return; }
            _status = _status with { Stage = UpdateStage.Available, AvailableVersion = info.TargetFullRelease.Version.ToString() };
            if (!AgentSettings.Current.AutoUpdate) return;
            await _manager.DownloadUpdatesAsync(info, null, ct);
            _manager.WaitExitThenApplyUpdates(info.TargetFullRelease, silent: true, restart: false);
            _status = _status with { Stage = UpdateStage.Ready };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _status = _status with { Stage = UpdateStage.Failed, Error = ex.Message };
            Log.Warn("update check failed: " + ex.Message);
        }
    }
}
