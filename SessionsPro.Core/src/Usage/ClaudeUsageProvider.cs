using System.Text.Json;

namespace SessionsPro.Core.Usage;

/// <summary>
/// Claude-subscription usage, through the sign-in a profile's Claude Code already owns.
///
/// * `CLAUDE_CONFIG_DIR/.credentials.json` holds the OAuth access token, its expiry and the plan.
/// * `CLAUDE_CONFIG_DIR` keeps this profile apart from every other.
/// * The usage endpoint is asked with the bearer token. Its answer is unversioned; the parser
///   therefore refuses anything it does not recognise and says so.
///
/// The HTTP call is injected so this class is testable without a server.
/// </summary>
public sealed class ClaudeUsageProvider
{
    private static readonly Uri UsageUrl = new("https://api.anthropic.com/api/oauth/usage");

    private readonly IHttpGetter _http;
    public ClaudeUsageProvider(IHttpGetter? http = null) => _http = http ?? new HttpGetter();

    /// <summary>What <c>.credentials.json</c> holds, reduced to the connection’s facts.</summary>
    internal sealed record Credentials(string AccessToken, DateTimeOffset? ExpiresAt, string? Plan);

    /// <summary>The signed-in connection, or null when there is none or it can't be read.</summary>
    internal static Credentials? ReadCredentials(string claudeConfigDir)
    {
        try
        {
            var path = Path.Combine(claudeConfigDir, ".credentials.json");
            if (!File.Exists(path)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("claudeAiOauth", out var oauth) || oauth.ValueKind != JsonValueKind.Object
                || !oauth.TryGetProperty("accessToken", out var token) || token.GetString() is not { Length: > 0 } access)
                return null;
            // expiresAt is Unix milliseconds; without it the token is never judged expired here.
            DateTimeOffset? expiry = oauth.TryGetProperty("expiresAt", out var exp) && exp.ValueKind == JsonValueKind.Number
                ? DateTimeOffset.FromUnixTimeMilliseconds(exp.GetInt64())
                : null;
            string? plan = oauth.TryGetProperty("subscriptionType", out var p) && p.ValueKind == JsonValueKind.String
                && p.GetString() is { Length: > 0 } raw
                ? char.ToUpperInvariant(raw[0]) + raw[1..]
                : null;
            return new Credentials(access, expiry, plan);
        }
        // A mid-login or corrupt file reads as signed out, never as a failure.
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException
                                       or InvalidOperationException or FormatException or ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>The account's email from <c>.claude.json</c>, when Claude Code recorded one.</summary>
    internal static string? ReadEmail(string claudeConfigDir)
    {
        try
        {
            var path = Path.Combine(claudeConfigDir, ".claude.json");
            if (!File.Exists(path)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("oauthAccount", out var account) && account.ValueKind == JsonValueKind.Object
                && account.TryGetProperty("emailAddress", out var email) && email.ValueKind == JsonValueKind.String
                ? email.GetString()
                : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public async Task<ProviderResult> FetchAsync(string claudeConfigDir, DateTimeOffset now, CancellationToken token)
    {
        if (ReadCredentials(claudeConfigDir) is not { } credentials)
            return new ProviderResult(UsageStatus.SignedOut);
        // An expired token is reported without a network call.
        if (credentials.ExpiresAt is { } expiry && expiry <= now)
            return new ProviderResult(UsageStatus.Expired);

        var headers = new Dictionary<string, string>
        {
            ["Authorization"] = "Bearer " + credentials.AccessToken,
            ["anthropic-beta"] = "oauth-2025-04-20",
            ["Accept"] = "application/json",
        };
        try
        {
            var (status, body, contentType, retryAfter) = await _http.GetAsync(UsageUrl, headers, token).ConfigureAwait(false);
            if (ProviderResult.FromHttpStatus("Claude", status, body, contentType, retryAfter) is { } refused)
                return refused;
            return new ProviderResult(UsageStatus.Ok, ClaudeUsageParser.Parse(body), credentials.Plan, ReadEmail(claudeConfigDir));
        }
        catch (ClaudeUsageParser.UnrecognizedException)
        {
            return new ProviderResult(UsageStatus.Unavailable("Claude's usage answer has changed. An update is needed."));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new ProviderResult(UsageStatus.Unavailable("Can't reach Claude right now."));
        }
    }
}
