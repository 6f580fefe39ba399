using DalraRo.Core;

namespace DalraRo.Sync;

internal enum SyncOutcome { Ok, NothingToDo, PartialFailure, NoConsent, NotEnrolled, Offline, TokenRejected, ServerError }

internal sealed record SyncResult(
    SyncOutcome Outcome, int Sent, int Updated, int DeadLettered, int Pending, string? Message, DateTimeOffset At);

/// <summary>
/// Runs the Uploader on the timer and on request, one run at a time, then tells the server this
/// agent is alive.
/// </summary>
internal sealed class SyncLoop
{
    private readonly Uploader _uploader;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public SyncLoop(Uploader uploader) => _uploader = uploader;

    /// <summary>The latest run's result, null before the first.</summary>
    public SyncResult? Last { get; private set; }

    public async Task<SyncResult> RunAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            Last = await _uploader.RunAsync(ct);
            await _uploader.SendLivenessAsync(ct);
            return Last;
        }
        finally { _gate.Release(); }
    }
}
