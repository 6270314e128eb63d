namespace SessionsPro.Core.Usage;

/// <summary>What one usage fetch brought back; <see cref="RetryAfter"/> is set when the service asked to wait.</summary>
public sealed record ProviderResult(
    UsageStatus Status,
    List<UsageWindow>? Windows = null,
    string? Plan = null,
    string? Email = null,
    TimeSpan? RetryAfter = null);
