/*
 * Turns the launch arguments into a document number, an operation type, a printer name, a copy
 * count and an entry id, and renders them as display text and a log section. Parse reads
 * "--key=value" flags first, with keys matched case-insensitively. It then fills any value still
 * missing from bare positional arguments in a fixed order. The mode switches that Program also
 * reads are dropped so they do not shift that order. HasDocument decides between the headline and
 * the "no document" text, and it also decides whether the log section adds an argument hint.
 */
using System.Text;

namespace EOrder;

internal sealed class PrintCenterLaunch
{
    public long? DocumentNumber { get; init; }
    public int? OperType { get; init; }
    public string? PrinterName { get; init; }
    public int? Copies { get; init; }
    public int? PrintCenterEntryId { get; init; }

    /// <summary>
    /// The "is &gt; 0" pattern is false for null, so a missing, zero or negative number all count
    /// as no document.
    /// </summary>
    public bool HasDocument => DocumentNumber is > 0;

    /// <summary>
    /// Codes 2 and 16 map to the same label. Any unlisted code falls through to a generic label
    /// with the number, e.g. 99 gives "операция 99".
    /// </summary>
    public string OperTypeLabel => OperType switch
    {
        null => "неизвестен вид",
        1 => "Доставка",
        2 => "Продажба",
        3 => "Рекламация",
        4 => "Ревизия",
        7 => "Трансфер",
        8 => "Изписване",
        11 => "Оферта",
        12 => "Заявка за доставка",
        15 => "Проформа",
        16 => "Продажба",
        19 => "Поръчка",
        26 => "Сторно",
        27 => "Кредитно известие",
        _ => $"операция {OperType}",
    };

    public string Headline => HasDocument
        ? $"{OperTypeLabel} № {DocumentNumber}"
        : "Няма номер на документ в аргументите.";

    public string DetailLine
    {
        get
        {
            var parts = new List<string>();
            if (OperType is int oper)
                parts.Add($"OperType {oper}");
            if (!string.IsNullOrWhiteSpace(PrinterName))
                parts.Add("принтер: " + PrinterName);
            if (Copies is int copies)
                parts.Add(copies == 1 ? "1 копие" : $"{copies} копия");
            if (PrintCenterEntryId is int entry)
                parts.Add($"Print Center EntryID {entry}");

            // Returns an empty string when nothing was supplied, so a caller can hide the line.
            // For example, OperType 2 with Copies 3 gives "OperType 2  ·  3 копия".
            return parts.Count != 0 ? string.Join("  ·  ", parts) : "";
        }
    }

    public static PrintCenterLaunch Parse(string[] args)
    {
        var flags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var positional = new List<string>();

        foreach (string raw in args)
        {
            // Trims whitespace and then surrounding quotes, so a quoted printer name arrives bare,
            // and an argument that ends up empty is skipped.
            string arg = raw.Trim().Trim('"');
            if (arg.Length == 0)
                continue;

            // Only an argument with a leading "--" and an '=' is a flag. The key is the text
            // before the first '=', so "--printer=a=b" stores "a=b". A repeated key overwrites the
            // earlier value.
            if (arg.StartsWith("--", StringComparison.Ordinal) && arg.Contains('='))
            {
                int eq = arg.IndexOf('=');
                flags[arg.Substring(2, eq - 2).Trim()] = arg.Substring(eq + 1).Trim();
                continue;
            }

            // Leading slashes and dashes are stripped only for this comparison. An argument that
            // is not a mode switch is added to the positional list as it was after trimming.
            string flag = arg.TrimStart('/', '-').ToLowerInvariant();
            bool isModeFlag = flag is "register" or "regserver" or "unregister" or "unregserver"
                or "probeconfig" or "probe-config" or "quiet" or "silent"
                or "bind-print-center" or "bindprintcenter"
                or "unbind-print-center" or "unbindprintcenter";
            if (!isModeFlag)
                positional.Add(arg);
        }

        // Aliases are tried in the order listed, and the first one whose value parses wins.
        long? document = TryLong(flags, "acct", "document", "doc", "id");
        int? operType = TryInt(flags, "oper", "opertype", "type");
        string? printer = flags.TryGetValue("printer", out string? printerValue) ? printerValue : null;
        int? copies = TryInt(flags, "copies");
        int? entryId = TryInt(flags, "entry", "entryid");

        // Positional values only fill gaps left by flags. For example, args 42 2 "HP" 3 7 give
        // document 42, oper 2, printer HP, copies 3 and entry 7. A non-positive positional
        // document is stored here and then rejected by HasDocument.
        if (positional.Count >= 1 && document is null && long.TryParse(positional[0], out long docValue))
            document = docValue;
        if (positional.Count >= 2 && operType is null && int.TryParse(positional[1], out int operValue))
            operType = operValue;
        // The third slot becomes the printer only when it is not an integer, so a bare number
        // there is never taken as a name.
        if (positional.Count >= 3 && printer is null && !int.TryParse(positional[2], out _))
            printer = positional[2];
        if (positional.Count >= 4 && copies is null && int.TryParse(positional[3], out int copiesValue))
            copies = copiesValue;
        if (positional.Count >= 5 && entryId is null && int.TryParse(positional[4], out int entryValue))
            entryId = entryValue;

        return new PrintCenterLaunch
        {
            DocumentNumber = document,
            OperType = operType,
            PrinterName = printer,
            Copies = copies,
            PrintCenterEntryId = entryId,
        };
    }

    public string FormatLogSection()
    {
        var sb = new StringBuilder();
        sb.AppendLine("--- Print Center (interpreted) ---");
        sb.AppendLine($"Document   : {(HasDocument ? DocumentNumber.ToString() : "(none)")}");
        sb.AppendLine($"OperType   : {(OperType is int oper ? $"{oper} ({OperTypeLabel})" : "(none)")}");
        sb.AppendLine($"Headline   : {Headline}");
        sb.AppendLine($"Printer    : {PrinterName ?? "(none)"}");
        sb.AppendLine($"Copies     : {Copies?.ToString() ?? "(none)"}");
        sb.AppendLine($"EntryID    : {PrintCenterEntryId?.ToString() ?? "(none)"}");
        // The hint is added only when no document was found, showing the positional order Parse
        // expects.
        if (!HasDocument)
            sb.AppendLine("Note: expected args: {Acct} {OperType} \"{Printer}\" {Copies} {EntryID}");

        // TrimEnd drops the trailing newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    private static long? TryLong(Dictionary<string, string> flags, params string[] keys)
    {
        foreach (string key in keys)
        {
            // TryLong accepts only positive values. For example, "--doc=0" is skipped and the next
            // alias is tried, whereas TryInt accepts zero and negatives.
            if (flags.TryGetValue(key, out string? value) && long.TryParse(value, out long parsed) && parsed > 0)
                return parsed;
        }

        return null;
    }

    private static int? TryInt(Dictionary<string, string> flags, params string[] keys)
    {
        foreach (string key in keys)
        {
            if (flags.TryGetValue(key, out string? value) && int.TryParse(value, out int parsed))
                return parsed;
        }

        return null;
    }
}
