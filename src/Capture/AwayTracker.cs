using System.Collections.Generic;
using DalraRo.Core;
using DalraRo.Storage;

namespace DalraRo.Capture;

/// <summary>
/// A stretch of time with nobody at the computer.
/// </summary>
internal readonly record struct AwayStretch(DateTimeOffset Start, DateTimeOffset End)
{
    public TimeSpan Length => End - Start;
}

/// <summary>
/// Watches the sampler and turns "nobody there for a while" into a stretch to ask about.
/// Nothing is written here.
///
/// Dates are compared by calendar day in the clock's own offset.
/// </summary>
internal sealed class AwayTracker
{
    private DateTimeOffset? _lastPresent;
    private bool _chosen;

    /// <summary>
    /// Restart recovery: the last seconds actually recorded are the baseline.
    /// </summary>
    public void Seed(DateTimeOffset? lastActiveEnd)
    {
        // Only fills an empty baseline, so a seed never overwrites presence already seen this run.
        _lastPresent ??= lastActiveEnd;
    }

    public void Reset()
    {
        _lastPresent = null;
        _chosen = false;
    }

    /// <summary>
    /// Call once per sampler tick with everything it already decided.
    /// Returns the stretch that just ended, if there was one worth asking about.
    /// </summary>
    public AwayStretch? Observe(
        DateTimeOffset now,
        CaptureState state,
        double idleSeconds,
        double afkThresholdSeconds,
        TimeSpan minimum)
    {
        // Paused or blocked ticks mark the stretch as chosen, so the next return to the computer
        // isn't offered.
        if (state is CaptureState.Paused or CaptureState.Blocked)
        {
            // Time the user chose not to record is not an unexplained stretch.
            _chosen = true;
            return null;
        }
        // Idle or non-capturing ticks leave the baseline alone, so a stretch grows until someone
        // is back.
        if (state != CaptureState.Capturing || idleSeconds >= afkThresholdSeconds)
            return null;

        var lastPresent = _lastPresent;
        var chosen = _chosen;
        // Every present tick moves the baseline forward, so a stretch spans from the last present
        // tick to this one.
        _lastPresent = now;
        _chosen = false;

        // The first present tick after Reset or startup without a seed only sets the baseline.
        if (lastPresent is not { } start || chosen || now <= start)
            return null;

        var stretch = new AwayStretch(start, now);
        // A minimum of zero or less turns offers off, matching AwayPromptMinutes 0.
        if (minimum <= TimeSpan.Zero || stretch.Length < minimum)
            return null;

        // A stretch that started on another day is not offered. The last
        // seconds on record are the baseline, so after an overnight outage a
        // restart shortly after midnight would otherwise ask about the
        // previous evening.
        if (start.ToOffset(now.Offset).Date != now.Date)
            return null;

        return stretch;
    }
}

/// <summary>
/// What has been asked but not yet answered, capped at <see cref="Max"/>.
/// A stretch that starts no more than <see cref="Join"/> after the newest one
/// is folded into it, so it is asked once.
/// </summary>
internal sealed class AwayQueue
{
    /// <summary>Gaps this short or shorter are the same block, asked once.</summary>
    public static readonly TimeSpan Join = TimeSpan.FromMinutes(2);

    public const int Max = 5;

    private readonly List<AwayStretch> _items = new();

    public int Count => _items.Count;

    public AwayStretch? Current => _items.Count > 0 ? _items[0] : null;

    public void Add(AwayStretch s, DateTimeOffset now)
    {
        Prune(now);
        if (_items.Count > 0)
        {
            var last = _items[^1];
            // A stretch starting two minutes or less after the newest ends is merged, e.g.
            // 10:00–10:20 then 10:21–10:40 gives 10:00–10:40.
            if (s.Start - last.End <= Join && s.Start >= last.Start)
            {
                _items[^1] = new AwayStretch(last.Start, s.End);
            }
            else _items.Add(s);
        }
        else _items.Add(s);

        while (_items.Count > Max) _items.RemoveAt(0);
    }

    public AwayStretch? Take()
    {
        if (_items.Count == 0) return null;
        var first = _items[0];
        _items.RemoveAt(0);
        return first;
    }

    /// <summary>
    /// Leaves earlier days' questions behind. Asking about one now would file
    /// it under the wrong date.
    /// </summary>
    public void Prune(DateTimeOffset now)
    {
        // Compared in now's offset, so a stretch from 23:50 the day before is dropped after
        // midnight.
        _items.RemoveAll(s => s.Start.ToOffset(now.Offset).Date != now.Date);
    }
}

/// <summary>
/// How a stretch reads back — in the note, in the reminder, in the tooltip.
/// </summary>
internal static class AwayText
{
    private static readonly System.Globalization.CultureInfo En =
        System.Globalization.CultureInfo.GetCultureInfo("en-US");

    public static string When(AwayStretch s, TimeSpan? offset = null)
    {
        // Defaults to the local offset at the stretch's end.
        var o = offset ?? TimeZoneInfo.Local.GetUtcOffset(s.End);
        var from = s.Start.ToOffset(o);
        var to = s.End.ToOffset(o);
        // Always says "Today"; Prune and Observe keep only same-day stretches.
        return $"Today, {from.ToString("h:mm tt", En)} to {to.ToString("h:mm tt", En)} · {Length(s.Length)}";
    }

    public static string Length(TimeSpan t)
    {
        // Rounded to whole minutes, never less than one.
        var minutes = Math.Max(1, (int)Math.Round(t.TotalMinutes));
        var h = minutes / 60;
        var m = minutes % 60;
        return h > 0 ? (m > 0 ? $"{h} h {m} min" : $"{h} h") : $"{m} min";
    }
}

/// <summary>
/// Recording the answer: a stretch becomes an "away" event carrying its kind
/// and, for work, a note.
///
/// Building the event and writing it are separate, so tests can look at
/// every number before anything is written.
/// </summary>
internal static class AwayNotes
{
    public static readonly string[] Kinds = { "work", "break", "lunch", "personal" };
    public const string Work = "work";
    public const int MaxLength = 2000;

    /// <summary>
    /// Trimmed, LF-only, capped at <see cref="MaxLength"/>.
    /// </summary>
    public static string Clean(string? note)
    {
        var clean = (note ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        // Trailing whitespace left by the cut is trimmed, so the result can be shorter than
        // MaxLength.
        return clean.Length <= MaxLength ? clean : clean[..MaxLength].TrimEnd();
    }

    /// <summary>
    /// The event a stretch becomes. Nothing is written here.
    ///
    /// Seconds are the stretch itself, rounded to milliseconds. Only work
    /// keeps a note, and it must have one.
    /// </summary>
    public static HeartbeatEvent ToEvent(AwayStretch stretch, string kind, string? note)
    {
        if (!Kinds.Contains(kind))
            throw new ArgumentException("kind must be one of " + string.Join(", ", Kinds));
        if (stretch.Length <= TimeSpan.Zero)
            throw new ArgumentException("an away stretch must have a length");

        // Notes for other kinds are discarded, not stored.
        var cleanNote = kind == Work ? Clean(note) : "";
        if (kind == Work && cleanNote.Length == 0)
            throw new ArgumentException("say what the time was for");

        var data = new Dictionary<string, string> { ["kind"] = kind, ["note"] = cleanNote };
        // Start is stored in UTC; duration in seconds rounded to three places, e.g. 600.0004
        // becomes 600.0.
        return new HeartbeatEvent(
            stretch.Start.ToUniversalTime(),
            Math.Round(stretch.Length.TotalSeconds, 3),
            Json.PythonDumps(data));
    }

    /// <summary>Writes the event and returns its row id.</summary>
    public static long Save(AwayStretch stretch, string kind, string? note)
    {
        var e = ToEvent(stretch, kind, note);
        using var store = new EventStore(null);
        return store.Insert("away", e);
    }
}
