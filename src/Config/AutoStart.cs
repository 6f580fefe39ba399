namespace DalraRo.Config;

/// <summary>Whether the agent starts at sign-in: the per-user Run key on Windows, never elsewhere.</summary>
internal static class AutoStart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static bool IsEnabled =>
        OperatingSystem.IsWindows()
        && Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey)?.GetValue("DalraRo") is not null;
}
