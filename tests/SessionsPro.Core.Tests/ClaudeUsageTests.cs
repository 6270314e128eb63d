/*
 * Tests ClaudeUsageProvider against a fake HTTP getter and a temporary Claude Code config folder.
 * They check that credentials are judged before any request is made, that a good answer becomes
 * two windows plus the plan and the email, and that each HTTP or parse failure turns into a status
 * rather than an exception. Fetch pins the clock to Now, so expiry checks always give the same
 * result.
 */
using SessionsPro.Core.Usage;

namespace SessionsPro.Core.Tests;

public class ClaudeUsageTests : IDisposable
{
    /// <summary>
    /// Expiry and resets_at are measured from this fixed clock: the five_hour resets_at in Answer
    /// is two hours after it, hence the expected Now.AddHours(2).
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// seven_day gives an integer 74, which GetDouble still reads, and a null resets_at, which
    /// becomes a null ResetsAt; seven_day_opus is not read by the parser.
    /// </summary>
    private const string Answer = """
        {"five_hour":{"utilization":47.0,"resets_at":"2026-12-14T14:00:00+00:00"},
         "seven_day":{"utilization":74,"resets_at":null},"seven_day_opus":null}
        """;

    private readonly TempDir _t = new();

    public void Dispose() => _t.Dispose();

    /// <summary>A Claude Code config folder signed in with a token that expires at <paramref name="expires"/>.</summary>
    private string SignedIn(DateTimeOffset expires)
    {
        // expiresAt is in Unix milliseconds because ReadCredentials reads it that way; the plan
        // "max" should come back capitalised as "Max".
        _t.Write("code/.credentials.json",
            $$$"""{"claudeAiOauth":{"accessToken":"tok","expiresAt":{{{expires.ToUnixTimeMilliseconds()}}},"subscriptionType":"max"}}""");
        _t.Write("code/.claude.json", """{"oauthAccount":{"emailAddress":"a@b.test"}}""");
        return _t["code"];
    }

    /// <summary>
    /// When a FakeHttp is passed in, answer is ignored; callers pass default and then inspect that
    /// fake's Asked list.
    /// </summary>
    private static Task<ProviderResult> Fetch(string dir, (int, string, string?, string?) answer, FakeHttp? http = null) =>
        new ClaudeUsageProvider(http ?? new FakeHttp(answer)).FetchAsync(dir, Now, default);

    [Fact]
    public async Task Reads_both_windows_the_plan_and_the_email_with_the_profiles_token()
    {
        var http = new FakeHttp((200, Answer, "application/json", null));

        var result = await Fetch(SignedIn(Now.AddHours(1)), default, http);

        Assert.Equal((UsageStatus.Ok, "Max", "a@b.test"), (result.Status, result.Plan, result.Email));
        Assert.Equal([
            new UsageWindow(UsageWindowKind.Session, 47, Now.AddHours(2), null, TimeSpan.FromHours(5)),
            new UsageWindow(UsageWindowKind.Weekly, 74, null, null, TimeSpan.FromDays(7)),
        ], result.Windows);
        var (url, headers) = Assert.Single(http.Asked);
        Assert.Equal("https://api.anthropic.com/api/oauth/usage", url.AbsoluteUri);
        Assert.Equal(("Bearer tok", "oauth-2025-04-20"), (headers["Authorization"], headers["anthropic-beta"]));
    }

    [Fact]
    public async Task Credential_states_need_no_call()
    {
        // None of these folders may reach the getter: none has no file, half has an empty token,
        // and bad is malformed JSON. A token expiring exactly at Now counts as expired, because
        // expiry <= now.
        var http = new FakeHttp((200, Answer, null, null));
        Assert.Equal(UsageStatus.SignedOut, (await Fetch(_t["none"], default, http)).Status);
        _t.Write("half/.credentials.json", """{"claudeAiOauth":{"accessToken":""}}""");
        Assert.Equal(UsageStatus.SignedOut, (await Fetch(_t["half"], default, http)).Status);
        _t.Write("bad/.credentials.json", "{ nope");
        Assert.Equal(UsageStatus.SignedOut, (await Fetch(_t["bad"], default, http)).Status);
        Assert.Equal(UsageStatus.Expired, (await Fetch(SignedIn(Now), default, http)).Status);
        Assert.Empty(http.Asked);
    }

    [Fact]
    public async Task Each_failure_becomes_a_status()
    {
        var dir = SignedIn(Now.AddHours(1));
        Assert.Equal(UsageStatus.Expired, (await Fetch(dir, (401, "", null, null))).Status);
        // A Retry-After of "90" is read as seconds; with no header, the wait falls back to the
        // polling minimum.
        var limited = await Fetch(dir, (429, "", null, "90"));
        Assert.Equal((UsageStatusKind.Unavailable, TimeSpan.FromSeconds(90)), (limited.Status.Kind, limited.RetryAfter));
        Assert.Equal(PollingState.MinimumRetryAfter, (await Fetch(dir, (429, "", null, null))).RetryAfter);
        // A 200 with an HTML body is refused before parsing; any other status quotes its code, as
        // in "(503)".
        Assert.Contains("didn't answer", (await Fetch(dir, (200, "<!doctype html>", "text/html", null))).Status.Message);
        Assert.Contains("(503)", (await Fetch(dir, (503, "", null, null))).Status.Message);
        // A string utilization causes the only window to be skipped, which leaves no windows. An
        // array root is not an object. Both are treated as an unrecognised answer.
        Assert.Contains("update is needed", (await Fetch(dir, (200, """{"five_hour":{"utilization":"x"}}""", null, null))).Status.Message);
        Assert.Contains("update is needed", (await Fetch(dir, (200, "[1]", null, null))).Status.Message);
        // The fake is given a TaskCanceledException, which is reported as unreachable rather than
        // thrown.
        var offline = await Fetch(dir, default, new FakeHttp(default, new TaskCanceledException()));
        Assert.Equal("Can't reach Claude right now.", offline.Status.Message);
    }
}
