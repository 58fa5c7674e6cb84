using System.Text;

namespace EOrder;

/// <summary>
/// The raw record of a launch, written before anything is interpreted, so a wrong argument
/// template in the Print Center can be seen as it arrived.
/// </summary>
internal static class IntakeCapture
{
    public static string CaptureAll(string[] args)
    {
        var sb = new StringBuilder();
        sb.AppendLine("=== intake ===");
        sb.AppendLine($"Time       : {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
        sb.AppendLine($"Program    : {Environment.ProcessPath}");
        sb.AppendLine($"Command    : {Environment.CommandLine}");
        sb.AppendLine($"Working dir: {Environment.CurrentDirectory}");
        sb.AppendLine($"Arguments  : {args.Length}");
        for (int i = 0; i < args.Length; i++)
            sb.AppendLine($"  [{i}] \"{args[i]}\"");

        sb.AppendLine();
        sb.AppendLine(PrintCenterLaunch.Parse(args).FormatLogSection());
        return sb.ToString();
    }
}
