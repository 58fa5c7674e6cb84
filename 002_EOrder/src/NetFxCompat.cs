using System.Net.Http;
using System.Reflection;

namespace EOrder;

/// <summary>
/// What newer .NET gives the first-party code and net48 lacks: the Windows Forms SDK's generated
/// start-up class, Environment.ProcessPath and the cancellable ReadAsStringAsync.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

internal static class NetFxCompat
{
    extension(Environment)
    {
        /// <summary>
        /// The entry assembly's file: under Mono the process itself is the runtime, not the exe.
        /// </summary>
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }

    extension(HttpContent content)
    {
        // net48 cannot cancel the read itself; the request's own token already bounds it.
        public Task<string> ReadAsStringAsync(CancellationToken ct) => content.ReadAsStringAsync();
    }
}
