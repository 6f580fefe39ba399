    using System.Text.Json.Nodes;
    using DalraRo.Capture;
    using DalraRo.Core;

    namespace DalraRo.Sync;

    /// <summary>The last presence tally sent: its state, when its run began, and when it went out.</summary>
    internal sealed record PresenceSent(
        PresenceState State, DateTimeOffset Since, DateTimeOffset At);

    /// <summary>One last-input sample.</summary>
    internal readonly record struct InputSample(DateTimeOffset At, bool Input);

    /// <summary>Device and viewer counts from a presence answer; either may be absent.</summary>
    internal readonly record struct PresenceReply(int? Devices, int? Viewers);

    internal static class PresenceLogic
    {
        public const int Version = 1;
        public const double IdleAfterSeconds = 60;
        public const double InputWithinSeconds = 5;

        public static readonly TimeSpan Window = TimeSpan.FromSeconds(60);
        public static readonly TimeSpan SampleEvery = TimeSpan.FromSeconds(5);
        public static readonly TimeSpan Debounce = TimeSpan.FromSeconds(1);
        public static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan SampleSlack = TimeSpan.FromSeconds(1);

        /// <summary>Session state → token; null when capture has no state to announce.</summary>
        public static PresenceState? Map(CaptureState capture, double idleSeconds, double afkThresholdSeconds) => capture switch
        {
            CaptureState.Paused => PresenceState.Paused,
            CaptureState.Locked => PresenceState.Away,
            // At or past the afk threshold, afk; otherwise idle from 60 s on, else active.
            CaptureState.Capturing =>
                idleSeconds >= afkThresholdSeconds ? PresenceState.Afk
                : idleSeconds >= IdleAfterSeconds ? PresenceState.Idle
                : PresenceState.Active,
            _ => null,
        };

        /// <summary>The wire names for the four states.</summary>
        public static string Wire(PresenceState state) => state switch
        {
            PresenceState.Active => "active",
            PresenceState.Idle => "idle",
            PresenceState.Away => "away",
            _ => "paused",
        };

        /// <summary>How long to wait before a tally in the same state is sent anyway.</summary>
        public static TimeSpan Keepalive(PresenceState state) =>
            TimeSpan.FromSeconds(state is PresenceState.Active or PresenceState.Idle ? 25 : 60);

        /// <summary>Did the last input land within five seconds of this sample.</summary>
        public static bool IsInput(CaptureState capture, double idleSeconds) =>
            capture == CaptureState.Capturing && idleSeconds < InputWithinSeconds;

        /// <summary>Record one sample into the trailing window, coalescing samples that come closer than the sampling interval.</summary>
        public static void Record(List<InputSample> window, DateTimeOffset now, bool input)
        {
            // Drop samples that have aged out of the 60 s window, and any stamped after now, which
            // can happen if the clock moved back, so they can't skew the count.
            window.RemoveAll(s => now - s.At >= Window || s.At > now);
            // Samples closer than 4 s (interval minus 1 s slack) are treated as one tick, so timer
            // jitter doesn't add an extra sample; the newest reading replaces the older one.
            if (window.Count > 0 && now - window[^1].At < SampleEvery - SampleSlack)
            {
                window[^1] = window[^1] with { Input = input };
                return;
            }
            window.Add(new InputSample(now, input));
        }

        /// <summary>The intensity ladder: 0, 1, 2, 3.</summary>
        public static int Bucket(int withInput, int total)
        {
            if (total <= 0 || withInput <= 0) return 0;
            var percent = withInput * 100;
            // Integer comparison avoids floating point. For example, 3 of 12 samples gives 300 <
            // 400, so bucket 1. The cut-offs are 10 %, 40 % and 75 %.
            if (percent < 10 * total) return 0;
            if (percent < 40 * total) return 1;
            return percent < 75 * total ? 2 : 3;
        }

        /// <summary>Intensity over a window the caller has already trimmed; zero unless active.</summary>
        public static int Intensity(PresenceState? state, IReadOnlyCollection<InputSample> window) =>
            state == PresenceState.Active ? Bucket(window.Count(s => s.Input), window.Count) : 0;

        /// <summary>Fold one observed state into the current run.</summary>
        public static PresenceRun Observe(
            PresenceRun run, PresenceState? state, DateTimeOffset now, PresenceSent? sent)
        {
            // The same state keeps its original start time.
            if (state == run.State) return run;
            // A flap back to the state last sent within the debounce resumes the sent run.
            if (sent is not null && state == sent.State && now - run.Since < Debounce)
                return new PresenceRun(state, sent.Since);

            // Any other change starts a new run now, and Decide then waits out the debounce before
            // sending it.
            return new PresenceRun(state, now);
        }

        /// <summary>What the tick should do about the current run; never Change before the debounce.</summary>
        public static PresenceSend Decide(PresenceRun run, PresenceSent? sent, DateTimeOffset now)
        {
            // Capture states that map to no presence produce no traffic.
            if (run.State is not { } state) return PresenceSend.None;
            // A run differs from the sent tally if its state or its start time differs; it is only
            // reported once it has lasted the debounce.
            if (sent is null || sent.State != state || sent.Since != run.Since)
                return now - run.Since >= Debounce ? PresenceSend.Change : PresenceSend.Wait;

            var age = now - sent.At;
            // A negative age means the clock moved back since the last send, so a keepalive goes
            // out rather than waiting on an unreliable interval.
            return age >= Keepalive(state) || age < TimeSpan.Zero ? PresenceSend.Keepalive : PresenceSend.None;
        }

        /// <summary>The delay before retrying after <paramref name="failures"/> consecutive failures.</summary>
        public static TimeSpan Backoff(int failures)
        {
            // Failures are clamped to 1..10, so zero or negative counts still wait 10 s. For
            // example, 1 → 10 s, 3 → 40 s, 5 → 160 s, and 6 or more → 320 s, which is capped at
            // 300 s.
            var seconds = SampleEvery.TotalSeconds * Math.Pow(2, Math.Clamp(failures, 1, 10));
            return TimeSpan.FromSeconds(Math.Min(MaxBackoff.TotalSeconds, seconds));
        }

        /// <summary>The presence request body, one compact line.</summary>
        public static string Body(
            PresenceState state, DateTimeOffset since, int intensity, string deviceId, string agentVersion) =>
            new JsonObject
            {
                ["v"] = Version,
                ["state"] = Wire(state),
                ["since"] = since.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture),
                ["intensity"] = Math.Clamp(intensity, 0, 3),
                ["device_id"] = deviceId,
                ["agent_version"] = agentVersion,
            }.ToJsonString(Json.Compact);

        /// <summary>The device and viewer counts, each read on its own.</summary>
        public static PresenceReply ParseReply(string? json)
        {
            try
            {
                // A null reply is parsed as an empty string, which throws and is caught below. A
                // root that isn't an object yields both counts absent.
                if (JsonNode.Parse(json ?? "") is not JsonObject obj) return default;
                return new PresenceReply(ParseCount(obj["devices"]), ParseCount(obj["viewers"]));
            }
            catch (System.Text.Json.JsonException) { return default; }
        }

        /// <summary>
        /// Only a non-negative JSON integer counts. Strings, fractions, negatives or a missing key
        /// give null without affecting the other count.
        /// </summary>
        internal static int? ParseCount(JsonNode? n) =>
            n is JsonValue v && v.TryGetValue<int>(out var c) && c >= 0 ? c : null;
    }
