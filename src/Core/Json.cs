using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DalraRo.Core;

internal static class Json
{
    /// <summary>camelCase names, read case-insensitively: the settings and credential files.</summary>
    public static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web) { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>One line, no indentation: request bodies and NDJSON lines.</summary>
    public static readonly JsonSerializerOptions Compact = new() { WriteIndented = false, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Writes a temp file beside the target and moves it over, so a reader never sees half a file.
    /// </summary>
    public static void WriteAtomic(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, text);
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>The file's JSON object, or null when it is missing, unreadable or not an object.</summary>
    public static JsonObject? ReadObject(string path)
    {
        try { return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>
    /// The text Python's json.dumps gives for a flat string map: ", " and ": " separators and
    /// everything outside printable ASCII escaped, so stored event data matches byte for byte.
    /// </summary>
    public static string PythonDumps(Dictionary<string, string> values)
    {
        var sb = new StringBuilder("{");
        foreach (var (key, value) in values)
        {
            if (sb.Length > 1) sb.Append(", ");
            Quote(sb, key);
            sb.Append(": ");
            Quote(sb, value);
        }
        return sb.Append('}').ToString();
    }

    private static void Quote(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (var c in s)
        {
            sb.Append(c switch
            {
                '"' => "\\\"",
                '\\' => "\\\\",
                '\n' => "\\n",
                '\r' => "\\r",
                '\t' => "\\t",
                '\b' => "\\b",
                '\f' => "\\f",
                < ' ' or > '~' => $"\\u{(int)c:x4}",
                _ => c.ToString(),
            });
        }
        sb.Append('"');
    }
}
