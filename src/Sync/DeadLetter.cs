using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using DalraRo.Core;

namespace DalraRo.Sync;

/// <summary>
/// Where a batch the server constantly rejects goes to rest, and where it
/// stays put until somebody deliberately lets it back in.
///
/// Why this exists at all: without it, one malformed batch would
/// head-of-line block the retry queue forever.
///
/// A dead-lettered batch is never deleted here. Whoever empties the
/// folder later does so by hand, deliberately.
/// </summary>
internal static class DeadLetter
{
    /// <summary>Park a batch that can only fail identically every time,
    /// together with why and when it was parked. Returns where it came to
    /// rest.</summary>
    public static string Record(string? kind, string reason, JsonNode payload)
    {
        Directory.CreateDirectory(Paths.DeadLetterDir);

        var now = DateTimeOffset.UtcNow;
        // This is 15 timestamp characters, a dash and the first 8 hex digits of the GUID, e.g.
        // "20240101T120000-" followed by 8 hex digits. The names sort by time, and the random part
        // keeps two records in the same second from colliding.
        var name = $"{now:yyyyMMdd'T'HHmmss}-{Guid.NewGuid():N}"[..24] + ".json";
        var dest = Path.Combine(Paths.DeadLetterDir, name);

        var envelope = new JsonObject
        {
            ["kind"] = kind,
            ["reason"] = reason,
            ["recorded_at"] = now.ToString("o"),
            ["payload"] = payload,
        };
        // The write is atomic, so Count never sees a half-written .json file.
        Json.WriteAtomic(dest, envelope.ToJsonString(Json.Web));

        Log.Warn($"dead-lettered batch: {reason} → {Path.GetFileName(dest)}");
        return dest;
    }

    /// <summary>Tray menu / diagnostics. Cheap, and tolerant of the folder
    /// not existing on a machine that's never dead-lettered anything.</summary>
    public static int Count()
    {
        // Any IO or permission failure reads as zero. A diagnostics count shouldn't take down the
        // tray menu.
        try { return Directory.Exists(Paths.DeadLetterDir) ? Directory.EnumerateFiles(Paths.DeadLetterDir, "*.json").Count() : 0; }
        catch { return 0; }
    }
}
