namespace SessionsPro.Core.Usage;

/// <summary>One limit window: how much of it is used, when it resets and how long it runs.</summary>
/// <param name="Name">A title the service gives the window, or null for the kind's own.</param>
public sealed record UsageWindow(
    UsageWindowKind Kind,
    double UsedPercent,
    DateTimeOffset? ResetsAt,
    string? Name,
    TimeSpan Length)
{
    /// <summary>What the meter calls the window.</summary>
    public string Title => Name ?? (Kind == UsageWindowKind.Session ? "Current session" : "This week");

    /// <summary>A stable name for the window, part of the alerts' fired keys.</summary>
    public string Key => Kind == UsageWindowKind.Session ? "session" : "weekly";
}
