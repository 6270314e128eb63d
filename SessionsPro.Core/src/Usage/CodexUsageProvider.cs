using System.Text;
using System.Text.Json;

namespace SessionsPro.Core.Usage;

/// <summary>
/// ChatGPT-subscription usage, through the connection the Codex CLI already owns.
///
/// * `CODEX_HOME/auth.json` holds the connection details — the access token, the account id,
///   and the token’s `exp` claim.
/// * `CODEX_HOME` keeps this profile apart from every other.
/// * The usage endpoint is asked with the bearer token and the `ChatGPT-Account-Id` header. Its
///   answer is unversioned; the parser therefore refuses anything it does not recognise and says so.
///
/// The HTTP call is injected so this class is testable without a loopback server.
/// </summary>
public sealed class CodexUsageProvider
{
    private static readonly Uri UsageUrl = new("https://chatgpt.com/backend-api/wham/usage");

    // A browser-like user agent that still names the app.
    private const string UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) SessionsProForCodex/1.0";

    private readonly IHttpGetter _http;
    public CodexUsageProvider(IHttpGetter? http = null) => _http = http ?? new HttpGetter();

    /// <summary>What <c>auth.json</c> holds, reduced to the connection’s facts.</summary>
    internal abstract record CredentialState
    {
        public sealed record SignedIn(string AccessToken, string? AccountId, string? Email, DateTimeOffset? ExpiresAt)
            : CredentialState;

        public sealed record SignedOut : CredentialState;

        /// <summary>An API key has no spend windows; named here so a key-signed-in profile is not
        /// confused with one that has never been touched.</summary>
        public sealed record ApiKey : CredentialState;
    }

    internal static CredentialState ReadCredentials(string codexHome)
    {
        var path = Path.Combine(codexHome, "auth.json");
        try
        {
            // A missing file means never signed in, not an error.
            if (!File.Exists(path)) return new CredentialState.SignedOut();
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;

            if (root.TryGetProperty("tokens", out var tokens) && tokens.ValueKind == JsonValueKind.Object
                && tokens.TryGetProperty("access_token", out var token) && token.GetString() is { Length: > 0 } access)
            {
                var claims = JwtClaims(access);
                // The id_token is read only for the email; its absence leaves idClaims as default,
                // which the ValueKind checks below treat as no claims.
                var idClaims = tokens.TryGetProperty("id_token", out var id) && id.GetString() is { } i
                          ? JwtClaims(i) : default;
                // Without a numeric exp claim expiry stays null, and the token is then never
                // treated as expired locally.
                DateTimeOffset? expiry = claims.ValueKind == JsonValueKind.Object
                    && claims.TryGetProperty("exp", out var exp) && exp.ValueKind == JsonValueKind.Number
                    ? DateTimeOffset.FromUnixTimeSeconds(exp.GetInt64())
                    : null;
                var email = idClaims.ValueKind == JsonValueKind.Object && idClaims.TryGetProperty("email", out var e)
                    ? e.GetString()
                    : null;
                var account = tokens.TryGetProperty("account_id", out var a) ? a.GetString() : null;
                return new CredentialState.SignedIn(access, account, email, expiry);
            }
            // Tokens are checked first, so a file holding both counts as SignedIn.
            if (root.TryGetProperty("OPENAI_API_KEY", out var key) && key.GetString() is { Length: > 0 })
                return new CredentialState.ApiKey();
            return new CredentialState.SignedOut();
        }
        // Deliberately the whole file-read -> parse -> claim surface: a mid-login or corrupt
        // auth.json must degrade to SignedOut, not to an unhandled exception, regardless of
        // how a claim entry is shaped.
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return new CredentialState.SignedOut();
        }
    }

    /// <summary>
    /// A JWT’s payload without ANY verification — we only ever read our OWN file; the claims
    /// are used to identify the account and judge our own expiry, never to make a trust decision.
    /// </summary>
    internal static JsonElement JwtClaims(string token)
    {
        var parts = token.Split('.');
        if (parts.Length < 2) return default;
        // JWT segments use unpadded base64url; the characters are mapped back and padding
        // restored, e.g. length 10 gets 2 '=' characters.
        var b64 = parts[1].Replace('-', '+').Replace('_', '/');
        b64 += new string('=', (4 - b64.Length % 4) % 4);
        try
        {
            var bytes = Convert.FromBase64String(b64);
            // Clone detaches the element from the JsonDocument so it survives after the document
            // goes out of scope.
            return JsonDocument.Parse(Encoding.UTF8.GetString(bytes)).RootElement.Clone();
        }
        catch (Exception ex) when (ex is FormatException or JsonException) { return default; }
    }

    public async Task<ProviderResult> FetchAsync(string codexHome, DateTimeOffset now, CancellationToken token)
    {
        var credentials = ReadCredentials(codexHome);
        switch (credentials)
        {
            case CredentialState.SignedIn signedIn:
                // An expired token is reported without a network call.
                if (signedIn.ExpiresAt is { } expiry && expiry <= now)
                    return new ProviderResult(UsageStatus.Expired);
                break;
            case CredentialState.ApiKey:
                // An API key has no spend over time to chart.
                return new ProviderResult(UsageStatus.Unavailable("Signed in with an API key: no plan limits to show."));
            default:
                return new ProviderResult(UsageStatus.SignedOut);
        }

        // The casts below hold because every other credential state has already returned.
        var headers = new Dictionary<string, string>
        {
            ["Authorization"] = "Bearer " + ((CredentialState.SignedIn)credentials).AccessToken,
            ["Accept"] = "application/json",
            ["User-Agent"] = UserAgent,
        };
        if (((CredentialState.SignedIn)credentials).AccountId is { } account)
            headers["ChatGPT-Account-Id"] = account;

        try
        {
            // ConfigureAwait(false) keeps the continuation off the caller's synchronisation
            // context.
            var (status, body, contentType, retryAfter) = await _http.GetAsync(UsageUrl, headers, token).ConfigureAwait(false);
            if (ProviderResult.FromHttpStatus("ChatGPT", status, body, contentType, retryAfter) is { } refused)
                return refused;

            // Parse throws UnrecognizedException for any unknown answer, handled below as needing
            // an update.
            var (windows, plan) = CodexUsageParser.Parse(body, now);
            return new ProviderResult(UsageStatus.Ok, windows, plan, ((CredentialState.SignedIn)credentials).Email);
        }
        catch (CodexUsageParser.UnrecognizedException)
        {
            return new ProviderResult(UsageStatus.Unavailable("ChatGPT's usage answer has changed. An update is needed."));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Net.WebException)
        {
            return new ProviderResult(UsageStatus.Unavailable("Can't reach ChatGPT right now."));
        }
    }
}
