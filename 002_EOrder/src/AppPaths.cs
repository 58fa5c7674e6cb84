namespace EOrder;

/// <summary>
/// Files that the program writes live beside its executable, so e-order and e-delivery each keep
/// their own logs and settings.
/// </summary>
internal static class AppPaths
{
    public static string BaseDir => AppContext.BaseDirectory;

    public static string LogsDir => Path.Combine(BaseDir, "logs");

    /// <summary>The executable's name without extension, e.g. "e-order".</summary>
    public static string ProgramName =>
        Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "e-order");

    /// <summary>
    /// A new intake log in LogsDir; the time stamp sorts the files and the suffix keeps two launches
    /// in the same millisecond apart.
    /// </summary>
    public static string NewLogFilePath()
    {
        Directory.CreateDirectory(LogsDir);
        return Path.Combine(LogsDir, $"intake_{DateTime.Now:yyyyMMdd_HHmmss_fff}_{Guid.NewGuid().ToString("N").Substring(0, 8)}.log");
    }
}
