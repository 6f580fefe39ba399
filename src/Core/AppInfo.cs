using System.Reflection;

namespace DalraRo.Core;

internal static class AppInfo
{
    private static Assembly? Entry => Assembly.GetEntryAssembly();

    public static string Version =>
        typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public static string ExePath => Environment.ProcessPath ?? "";

    /// <summary>A value baked in at build time with [AssemblyMetadata], or null.</summary>
    public static string? Metadata(string key) =>
        Entry?.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == key)?.Value;
}
