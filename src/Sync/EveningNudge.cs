using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;
using DalraRo.Config;
using DalraRo.Core;

namespace DalraRo.Sync;

/// <summary>
/// The tiniest nudge product that still earns its keep:
/// "you have N entries unapproved". Shown at a quiet hour of the user's
/// choosing, once a day at most, and only when there's something to
/// approve.
/// </summary>
internal static class EveningNudge
{
    /// <summary>How long after the chosen time the nudge stays eligible.
    /// Miss the window (laptop shut, asleep, busy) and we give up for the
    /// day: a nudge that arrives next morning is noise, not help.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromHours(4);

    public enum Verdict { NotYet, Wait, Nudge, Done }

    /// <summary>Whether a nudge is eligible, observed at `now`, when its
    /// daily window opens at `nudgeAt`.
    /// Pure on purpose: the trigger is a timer, and the rules worth
    /// testing are the ones that decide whether anyone is bothered.</summary>
    public static Verdict Decide(
        DateTime now, TimeSpan nudgeAt, DateOnly? lastNudged, TimesheetSummary? summary)
    {
        // Days and times come from `now` as given. If a caller passes local time, the window
        // follows the user's clock.
        var today = DateOnly.FromDateTime(now);
        // This check comes before the time checks, so a nudge already sent today reads as Done
        // even inside the window.
        if (lastNudged is { } d && d == today) return Verdict.Done;        // at most one per day
        if (now.TimeOfDay < nudgeAt) return Verdict.NotYet;
        // The check is strict, so the closing instant is still eligible. With nudgeAt 18:00, it is
        // eligible from 18:00 through 22:00. A window that would run past midnight never wraps,
        // because TimeOfDay can't exceed a day.
        if (now.TimeOfDay > nudgeAt + Window) return Verdict.Done;         // window shut — skip, don't retry
        if (summary is null) return Verdict.Wait;                          // never guess
        // Wait, not Done: the day may still sync within the window and get a nudge later.
        if (summary.Entries == 0) return Verdict.Wait;                     // nothing synced yet
        // Done is used here and not Wait, so a day with everything approved isn't polled again.
        if (summary.Open <= 0) return Verdict.Done;                        // nothing to do — stay quiet
        return Verdict.Nudge;
    }

    public static (string Title, string Body) Message(TimesheetSummary s)
    {
        // The invariant culture always gives a dot decimal, so 7.25 becomes "7.2" or "7.3"
        // depending on midpoint rounding, never "7,3".
        var hours = s.BillableHours.ToString("0.0", CultureInfo.InvariantCulture);
        var body = $"{hours}h billable across {s.Entries} " +
                   $"{(s.Entries == 1 ? "entry" : "entries")}. About two minutes to review.";
        if (s.Unplaced > 0)
            body += $" {s.Unplaced} {(s.Unplaced == 1 ? "needs" : "need")} a matter.";
        return ("Your timesheet is ready", body);
    }

    /// <summary>The summary for the given day, or null when there's no
    /// device token yet (pre-pair) or the server is unreachable or
    /// answers with an error. Never throws: the nudge is not worth an
    /// incident. Bowl from BowlConfig.</summary>
    public static async Task<TimesheetSummary?> FetchAsync(
        HttpClient http, DateOnly day, CancellationToken ct = default)
    {
        var token = TokenStore.TryLoad(out var why);
        // `why` is ignored here. An unreadable token is as silent as having no token.
        if (token is null) return null;                 // firm not enrolled — nothing to say
        try
        {
            // A bowl that doesn't serve /timesheet answers with an error
            // status, which is logged and treated as "nothing to say".
            var bowl = BowlConfig.Resolve();
            using var req = new HttpRequestMessage(HttpMethod.Get,
                $"{bowl.TrimEnd('/')}/timesheet?date={day:yyyy-MM-dd}");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var res = await http.SendAsync(req, ct).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode)               // e.g. approve-api is a separate service
            {
                Log.Warn($"timesheet check: HTTP {(int)res.StatusCode}");
                return null;
            }
            // A missing property throws KeyNotFoundException, and a wrong JSON kind throws
            // InvalidOperationException. Both are caught below and return null.
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            var root = doc.RootElement;
            return new TimesheetSummary(
                root.GetProperty("date").GetString() ?? "",
                root.GetProperty("entries").GetInt32(),
                root.GetProperty("open").GetInt32(),
                root.GetProperty("approved").GetInt32(),
                root.GetProperty("billable_hours").GetDouble(),
                root.GetProperty("unplaced").GetInt32());
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
                                    or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            Log.Warn("timesheet check failed: " + e.Message);
            return null;
        }
    }
}

/// <summary>One day's timesheet as the firm's server reports it.</summary>
internal sealed record TimesheetSummary(
    string Date,
    int Entries,
    int Open,
    int Approved,
    double BillableHours,
    int Unplaced);
