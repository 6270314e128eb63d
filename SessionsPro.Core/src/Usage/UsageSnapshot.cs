namespace SessionsPro.Core.Usage;

/// <summary>
/// The last usage figures known for one profile. After a failed fetch the windows are the last good
/// ones, with the new status, and <see cref="FetchedAt"/> still says how old they are.
/// </summary>
public sealed record UsageSnapshot(
    Guid ProfileId,
    IReadOnlyList<UsageWindow> Windows,
    UsageStatus Status,
    DateTimeOffset FetchedAt,
    string? Plan = null,
    string? AccountEmail = null,
    UsageSource? Source = null)
{
    public UsageWindow? Session => Windows.FirstOrDefault(w => w.Kind == UsageWindowKind.Session);

    public UsageWindow? Weekly => Windows.FirstOrDefault(w => w.Kind == UsageWindowKind.Weekly);
}
