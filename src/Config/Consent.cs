/*
 * Keeps the user's capture choice as a small JSON object in the credentials folder and answers
 * questions from it. GetMode rereads the file on every call. It returns null for a missing file, a
 * missing key or any value outside Modes, so until a mode is recorded CloudAllowed is false and
 * CaptureAllowed is true.
 */
using System.Text.Json.Nodes;
using DalraRo.Core;

namespace DalraRo.Config;

/// <summary>
/// Local record of what the user agreed to (tally-consent.json).
/// </summary>
internal static class Consent
{
    public const string Cloud = "cloud";
    public const string LocalOnly = "local-only";
    public const string Disabled = "disabled";

    public static readonly string[] Modes = { Cloud, LocalOnly, Disabled };

    public static string? GetMode()
    {
        var obj = Json.ReadObject(Paths.ConsentFile);
        var mode = obj?["mode"]?.GetValue<string>();
        return mode is not null && Modes.Contains(mode) ? mode : null;
    }

    public static void Record(string mode)
    {
        if (!Modes.Contains(mode))
            throw new ArgumentException("mode must be one of " + string.Join(", ", Modes));

        // The timestamp is taken in UTC and written with six fractional digits and a literal
        // +00:00 offset.
        var obj = new JsonObject
        {
            ["mode"] = mode,
            ["recorded_at"] = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'+00:00'"),
        };
        Json.WriteAtomic(Paths.ConsentFile, obj.ToJsonString(Json.Web));
        Log.Info("consent recorded: " + mode);
    }

    public static bool CloudAllowed => GetMode() == Cloud;
    public static bool CaptureAllowed => GetMode() != Disabled;

    public static string Describe(string? mode) => mode switch
    {
        Cloud => "Cloud sync",
        LocalOnly => "Local only",
        Disabled => "Off",
        _ => "Not chosen",
    };
}
