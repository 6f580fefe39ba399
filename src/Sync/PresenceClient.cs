using System.Net.Http.Headers;
using System.Text;
using DalraRo.Capture;
using DalraRo.Config;
using DalraRo.Core;

namespace DalraRo.Sync;

/// <summary>The four states a presence tally carries; Afk is what Map calls Away.</summary>
internal enum PresenceState { Active, Idle, Away, Paused, Afk = Away }

internal enum PresenceSend { None, Wait, Change, Keepalive }

/// <summary>
/// Tells the firm's server, and through it the paired phones, whether someone is at this
/// computer: one tally on each change of state, then a keepalive, backing off while sends fail.
/// </summary>
internal sealed class PresenceClient
{
    private readonly HttpClient _http;
    private readonly Sampler _sampler;
    private readonly List<InputSample> _window = new();
    private PresenceRun _run;
    private PresenceSent? _sent;
    private PresenceReply _reply;
    private int _failures;
    private DateTimeOffset _retryAt;
    private string? _error;

    public PresenceClient(HttpClient http, Sampler sampler)
    {
        _http = http;
        _sampler = sampler;
    }

    /// <summary>One sample, every <see cref="PresenceLogic.SampleEvery"/>.</summary>
    public async Task TickAsync(DateTimeOffset now, CancellationToken ct)
    {
        var capture = _sampler.State;
        var idle = _sampler.IdleSeconds;
        var state = PresenceLogic.Map(capture, idle, AgentSettings.Current.AfkThresholdSeconds);
        PresenceLogic.Record(_window, now, PresenceLogic.IsInput(capture, idle));
        _run = PresenceLogic.Observe(_run, state, now, _sent);
        var send = PresenceLogic.Decide(_run, _sent, now);
        if (send is not (PresenceSend.Change or PresenceSend.Keepalive) || now < _retryAt) return;
        if (!Consent.CloudAllowed || TokenStore.TryLoad(out _) is not { } token) return;

        var run = _run;
        var body = PresenceLogic.Body(run.State!.Value, run.Since, PresenceLogic.Intensity(state, _window), DeviceId.Get(), AppInfo.Version);
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, BowlConfig.Resolve() + "/presence");
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await _http.SendAsync(req, ct);
            var text = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode) throw new HttpRequestException($"HTTP {(int)resp.StatusCode}");
            _sent = new PresenceSent(run.State.Value, run.Since, now);
            _reply = PresenceLogic.ParseReply(text);
            _failures = 0;
            _error = null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            _failures++;
            _retryAt = now + PresenceLogic.Backoff(_failures);
            _error = e.Message;
            Log.Warn($"presence failed ({_failures}): {e.Message}");
        }
    }

    /// <summary>What was sent and since when, or why nothing goes.</summary>
    public string Describe()
    {
        if (!Consent.CloudAllowed) return $"not sent: \"{Consent.Describe(Consent.GetMode())}\" mode";
        if (TokenStore.TryLoad(out var why) is null) return "not sent: " + why;
        if (_failures > 0) return $"retrying at {_retryAt.ToLocalTime():HH:mm:ss} after {_failures} failure(s): {_error}";
        if (_sent is not { } s) return "nothing sent yet";
        return $"{PresenceLogic.Wire(s.State)} since {s.Since.ToLocalTime():HH:mm:ss}, sent {s.At.ToLocalTime():HH:mm:ss}"
             + $" · {_reply.Devices?.ToString() ?? "?"} phones, {_reply.Viewers?.ToString() ?? "?"} viewers";
    }
}
