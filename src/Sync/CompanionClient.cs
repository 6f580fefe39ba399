using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DalraRo.Config;

namespace DalraRo.Sync;

/// <summary>
/// Talks to the tally server's /companion endpoints: issue a phone
/// pairing code, list the firm's phones, unpair them. Authenticated with
/// the same firm device token as everything else — the laptop already
/// earned the right to speak for the firm, so it mints the code a phone
/// redeems.
///
/// Never throws: every non-happy path comes back as a CompanionOutcome
/// with a sentence a fee earner can act on. A pair attempt that fails is
/// a minor irritation, not an incident — nothing here touches the pending
/// queue or the retry timer.
/// </summary>
internal sealed class CompanionClient
{
    public CompanionClient(HttpClient http) => _http = http;

    /// <summary>POST /companion/pair → a fresh code the phone
    /// redeems. Consent-gated: pairing is useless without a working sync,
    /// so refusing the consent up-front is more honest than issuing a code
    /// nothing can honour.</summary>
    public async Task<CompanionResult<PairCode?>> PairAsync(CancellationToken ct = default)
    {
        if (!Consent.CloudAllowed)
            return new CompanionResult<PairCode?>(CompanionOutcome.NoConsent, null,
                "Turn on sending in Account to pair a phone.");

        // The same bowl used for the request is returned, so the fallback pair URL points at the
        // host actually called, even if the configuration changes mid-call.
        var (outcome, root, message, bowl) = await SendAsync(HttpMethod.Post, "/companion/pair", "{}", ct)
            .ConfigureAwait(false);
        if (outcome != CompanionOutcome.Ok)
            return new CompanionResult<PairCode?>(outcome, null, message);

        var code = Str(root, "code");
        // Code and expiry are both required. A code without an expiry can't be shown as
        // short-lived, so the whole reply is treated as garbled.
        if (code is not { Length: > 0 } || Date(root, "expires_at") is not { } expiresAt)
            return new CompanionResult<PairCode?>(CompanionOutcome.ServerError, null, Garbled);

        // Without a usable absolute http(s) URL from the server, fall
        // back to the bowl we just called rather than print garbage.
        var url = Str(root, "url");
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed) ||
            parsed.Scheme is not ("https" or "http"))
            url = $"{bowl}/cat/#{code}";

        return new CompanionResult<PairCode?>(CompanionOutcome.Ok, new PairCode(code, expiresAt, url), "Pair code ready.");
    }

    /// <summary>GET /companion/devices → the firm's enrolled phones.</summary>
    public async Task<CompanionResult<IReadOnlyList<CompanionDevice>?>> DevicesAsync(
        CancellationToken ct = default)
    {
        var (outcome, root, message, _) = await SendAsync(HttpMethod.Get, "/companion/devices", null, ct)
            .ConfigureAwait(false);
        if (outcome != CompanionOutcome.Ok)
            return new CompanionResult<IReadOnlyList<CompanionDevice>?>(outcome, null, message);

        if (root?["devices"] is not JsonArray arr)
            return new CompanionResult<IReadOnlyList<CompanionDevice>?>(CompanionOutcome.ServerError, null, Garbled);

        var devices = new List<CompanionDevice>();
        foreach (var node in arr)
        {
            // Malformed entries are skipped one by one, so a single bad row doesn't hide the rest
            // of the list.
            if (node is not JsonObject o) continue;
            var id = Str(o, "id");
            // A device without an id can't be unpaired, so it isn't listed.
            if (id is null or { Length: 0 }) continue;
            devices.Add(new CompanionDevice(id, Str(o, "label"), Str(o, "platform"),
                          Date(o, "created_at"), Date(o, "last_seen_at")));
        }
        return new CompanionResult<IReadOnlyList<CompanionDevice>?>(
            CompanionOutcome.Ok, devices,
            devices.Count == 1 ? "1 phone paired." : $"{devices.Count} phones paired.");
    }

    /// <summary>POST /companion/revoke → unpair one phone, or all of them
    /// when deviceId is null. Returns how many were unpaired.</summary>
    public async Task<CompanionResult<int>> RevokeAsync(string? deviceId, CancellationToken ct = default)
    {
        // An empty object is sent when deviceId is null. The server takes the missing device_id to
        // mean every phone.
        var body = new JsonObject();
        if (deviceId != null)
            body["device_id"] = deviceId;
        var (outcome, root, message, _) = await SendAsync(HttpMethod.Post, "/companion/revoke",
                                              body.ToJsonString(), ct).ConfigureAwait(false);
        if (outcome != CompanionOutcome.Ok)
            return new CompanionResult<int>(outcome, 0, message);

        var n = 0;
        // A missing or non-integer "revoked" still counts as success, and the reported count is 0.
        if (root?["revoked"] is JsonValue v && v.TryGetValue<int>(out var r)) n = r;
        return new CompanionResult<int>(CompanionOutcome.Ok, n, n == 1 ? "Phone unpaired." : $"{n} phones unpaired.");
    }

    // ── transport ───────────────────────────────────────────────────

    private const string Garbled = "The server sent a reply tally didn't understand. Try again in a minute.";
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);

    private HttpClient _http;

    /// <summary>One authenticated round trip. Returns the parsed 2xx body,
    /// or a non-Ok outcome with a sentence to show the person. bowl is
    /// handed back so callers can fall back to the host actually
    /// called.</summary>
    private async Task<(CompanionOutcome outcome, JsonObject? body, string message, string bowl)> SendAsync(
        HttpMethod method, string path, string? json, CancellationToken ct)
    {
        var bowl = BowlConfig.Resolve();
        // `why` only carries a sentence when a token exists but can't be loaded. When no token
        // exists at all, the generic "connect first" wording is used instead.
        var bearer = TokenStore.TryLoad(out var why);
        if (bearer is null)
            return (CompanionOutcome.NotEnrolled,
                null,
                TokenStore.HasToken ? why! : "Connect this computer in Account first.", bowl);

        try
        {
            // The linked source lets a timeout be told apart from the caller's own cancellation,
            // which is checked in the catch filters below.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(RequestTimeout);

            using var req = new HttpRequestMessage(method, bowl + path);
            if (json != null)
                req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);

            using var res = await _http.SendAsync(req, timeout.Token).ConfigureAwait(false);
            var status = (int)res.StatusCode;
            if (status is < 200 or >= 300)
            {
                // A few statuses deserve wording the generic path can't
                // give: 401/403 are precisely "this code/token has stopped
                // working", and 404 is an older server without /companion.
                return status switch
                {
                    401 or 403 => (CompanionOutcome.TokenRejected, null,
                                   "Your firm code stopped working. Save a new one in Account.", bowl),
                    404 => (CompanionOutcome.ServerError, null,
                            "Your firm's tally server doesn't support phones yet.", bowl),
                    429 => (CompanionOutcome.ServerError, null,
                            "Too many tries. Wait a minute and try again.", bowl),
                    _ => (CompanionOutcome.ServerError, null,
                          $"The server had a problem (HTTP {status}). Try again in a minute.", bowl),
                };
            }

            var text = await res.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
            // Valid JSON that isn't an object (an array, a string, or null) is garbled too. That
            // keeps `body` non-null on every Ok result.
            var node = JsonNode.Parse(text) as JsonObject;
            return node is null ? (CompanionOutcome.ServerError, null, Garbled, bowl) : (CompanionOutcome.Ok, node, "", bowl);
        }
        catch (JsonException)
        {
            return (CompanionOutcome.ServerError, null, Garbled, bowl);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return (CompanionOutcome.Offline, null, "Cancelled.", bowl);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or UriFormatException or InvalidOperationException)
        {
            return (CompanionOutcome.Offline, null, $"Can't reach {Host(bowl)}. Check your connection and try again.", bowl);
        }
    }

    private static string Host(string bowl)
        => Uri.TryCreate(bowl, UriKind.Absolute, out var u) ? u.Host : "the server";

    private static string? Str(JsonObject? o, string key)
        => o?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// AssumeUniversal treats an offset-less timestamp as UTC, and AdjustToUniversal normalises
    /// every result to offset zero. A null or unparseable string yields null.
    /// </summary>
    private static DateTimeOffset? Date(JsonObject? o, string key)
        => DateTimeOffset.TryParse(Str(o, key), CultureInfo.InvariantCulture,
               DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) ? d : null;
}
