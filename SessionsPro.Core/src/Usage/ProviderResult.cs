using System.Globalization;

namespace SessionsPro.Core.Usage;

/// <summary>What one usage fetch brought back; <see cref="RetryAfter"/> is set when the service asked to wait.</summary>
public sealed record ProviderResult(
    UsageStatus Status,
    List<UsageWindow>? Windows = null,
    string? Plan = null,
    string? Email = null,
    TimeSpan? RetryAfter = null)
{
    /// <summary>
    /// What a usage endpoint's HTTP answer means before its body is read, the same for every
    /// provider: null for a 200 that may hold usage, else the result to report, in words naming
    /// <paramref name="service"/>.
    /// </summary>
    internal static ProviderResult? FromHttpStatus(string service, int status, string body, string? contentType, string? retryAfter)
    {
        switch (status)
        {
            case 200:
                // A login page or an HTML error is not an answer.
                return (contentType ?? "").Contains("html") || body.TrimStart().StartsWith('<')
                    ? new ProviderResult(UsageStatus.Unavailable($"{service} didn't answer with usage. Trying again later."))
                    : null;
            case 401 or 403:
                // Both refusal codes are treated as an expired sign-in, asking the user to
                // sign in again.
                return new ProviderResult(UsageStatus.Expired);
            case 429:
                // Retry-After is read as seconds in invariant culture; an unparsable or
                // HTTP-date value falls back to the minimum wait.
                var wait = double.TryParse(retryAfter, NumberStyles.Float, CultureInfo.InvariantCulture, out var s)
                    ? TimeSpan.FromSeconds(s)
                    : PollingState.MinimumRetryAfter;
                return new ProviderResult(UsageStatus.Unavailable($"{service} asked to check less often. Trying again later."),
                    RetryAfter: wait);
            default:
                return new ProviderResult(UsageStatus.Unavailable($"{service}'s usage service isn't answering ({status})."));
        }
    }
}
