namespace DalraRo.Core;

/// <summary>
/// The agent's log: one line per entry, appended to agent.log in <see cref="Paths.LogsDir"/>.
/// </summary>
internal static class Log
{
    private static readonly object Gate = new();

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    private static void Write(string level, string message)
    {
        // Logging never fails the caller: a folder that can't be written just loses the line.
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Paths.LogsDir);
                File.AppendAllText(Path.Combine(Paths.LogsDir, "agent.log"),
                    $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {level} {message}\n");
            }
        }
        catch { }
    }
}
