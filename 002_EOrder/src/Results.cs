namespace EOrder;

internal sealed class LicenseCheckResult
{
    /// <summary>False only when the licence server could not be asked.</summary>
    public bool Reachable { get; init; }
    public bool Valid { get; init; }
    public string Message { get; init; } = "";
    public string? ValidUntil { get; init; }
    public string Log { get; init; } = "";
}

internal sealed class SendOutcome
{
    public bool Ok { get; private init; }
    public string UserMessage { get; private init; } = "";

    /// <summary>Never null, so callers append it without a check.</summary>
    public string Log { get; private init; } = "";

    public static SendOutcome Success(string userMessage, string? log)
        => new() { Ok = true, UserMessage = userMessage, Log = log ?? "" };

    public static SendOutcome Fail(string userMessage, string? log)
        => new() { Ok = false, UserMessage = userMessage, Log = log ?? "" };
}
