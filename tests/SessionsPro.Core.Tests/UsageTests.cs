using System.Text;
using SessionsPro.Core.Usage;

namespace SessionsPro.Core.Tests;

/// <summary>An <see cref="IHttpGetter"/> that gives one answer, or throws, and records what was asked.</summary>
sealed class FakeHttp((int, string, string?, string?) answer, Exception? failure = null) : IHttpGetter
{
    /// <summary>
    /// The request is recorded before any failure is raised, so an empty list proves no call was
    /// made.
    /// </summary>
    public List<(Uri Url, IReadOnlyDictionary<string, string> Headers)> Asked { get; } = [];

    public Task<(int Status, string Body, string? ContentType, string? RetryAfter)> GetAsync(
        Uri url, IReadOnlyDictionary<string, string> headers, CancellationToken token)
    {
        Asked.Add((url, headers));
        return failure is null ? Task.FromResult(answer) : Task.FromException<(int, string, string?, string?)>(failure);
    }
}

public class UsageTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// One id for every snapshot, so Forget(Id) clears all keys fired in the alerts test.
    /// </summary>
    private static readonly Guid Id = Guid.NewGuid();

    /// <summary>
    /// Snapshots are taken three minutes before Now, which the "updated 3 min ago" text relies on.
    /// </summary>
    private static UsageSnapshot Snapshot(UsageStatus status, params UsageWindow[] windows) =>
        new(Id, windows, status, Now.AddMinutes(-3));

    private static UsageWindow Session(double used, DateTimeOffset? resets = null) =>
        new(UsageWindowKind.Session, used, resets, null, TimeSpan.FromHours(5));

    private static UsageWindow Week(double used, DateTimeOffset? resets = null) =>
        new(UsageWindowKind.Weekly, used, resets, null, TimeSpan.FromDays(7));

    /// <summary>
    /// The weekly window comes first and the session window has only a relative reset. So the kind
    /// comes from the 604800-second (7-day) length, not the order, and the session resets at Now +
    /// 600 s.
    /// </summary>
    private const string CodexAnswer = """
        {"plan_type":"plus","rate_limit":{
          "secondary_window":{"used_percent":74,"limit_window_seconds":604800,"reset_at":1797000000},
          "primary_window":{"used_percent":47.5,"reset_after_seconds":600}}}
        """;

    [Fact]
    public void CodexUsageParser_reads_both_windows_by_length_and_the_plan()
    {
        var (windows, plan) = CodexUsageParser.Parse(CodexAnswer, Now);

        Assert.Equal([
            new UsageWindow(UsageWindowKind.Session, 47.5, Now.AddSeconds(600), null, TimeSpan.FromHours(5)),
            new UsageWindow(UsageWindowKind.Weekly, 74, DateTimeOffset.FromUnixTimeSeconds(1797000000), null, TimeSpan.FromDays(7)),
        ], windows);
        // The plan "plus" comes back capitalised.
        Assert.Equal("Plus", plan);
        // A used_percent given as a string is rejected like any other unknown shape.
        foreach (var junk in new[] { "[]", "{}", "nope", """{"rate_limit":{"primary_window":{"used_percent":"5"}}}""" })
            Assert.Throws<CodexUsageParser.UnrecognizedException>(() => CodexUsageParser.Parse(junk, Now));
    }

    /// <summary>
    /// The payload is base64url without padding, as a JWT expects; only the payload carries claims.
    /// </summary>
    private static string Jwt(object claims) =>
        "h." + Convert.ToBase64String(Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(claims)))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".s";

    private static string CodexHome(TempDir t, DateTimeOffset expires)
    {
        t.Write("codex/auth.json", System.Text.Json.JsonSerializer.Serialize(new
        {
            tokens = new { access_token = Jwt(new { exp = expires.ToUnixTimeSeconds() }), id_token = Jwt(new { email = "a@b.test" }), account_id = "acc" },
        }));
        return t["codex"];
    }

    [Fact]
    public async Task CodexUsageProvider_asks_with_the_profiles_token_and_reads_the_answer()
    {
        using var t = new TempDir();
        var http = new FakeHttp((200, CodexAnswer, "application/json", null));

        // The token expires an hour after Now, so the call goes ahead.
        var result = await new CodexUsageProvider(http).FetchAsync(CodexHome(t, Now.AddHours(1)), Now, default);

        Assert.Equal((UsageStatus.Ok, "Plus", "a@b.test", 2), (result.Status, result.Plan, result.Email, result.Windows!.Count));
        Assert.Equal("acc", http.Asked[0].Headers["ChatGPT-Account-Id"]);
        Assert.StartsWith("Bearer h.", http.Asked[0].Headers["Authorization"]);
    }

    [Fact]
    public async Task CodexUsageProvider_turns_each_failure_into_a_status()
    {
        using var t = new TempDir();
        var home = CodexHome(t, Now.AddHours(1));
        async Task<ProviderResult> Fetch((int, string, string?, string?) answer) =>
            await new CodexUsageProvider(new FakeHttp(answer)).FetchAsync(home, Now, default);

        Assert.Equal(UsageStatus.Expired, (await Fetch((401, "", null, null))).Status);
        // A numeric Retry-After is used as given, while an HTTP date falls back to the minimum.
        var limited = await Fetch((429, "", null, "120"));
        Assert.Equal((UsageStatusKind.Unavailable, TimeSpan.FromSeconds(120)), (limited.Status.Kind, limited.RetryAfter));
        Assert.Equal(PollingState.MinimumRetryAfter, (await Fetch((429, "", null, "Wed, 21 Oct 2026 07:28:00 GMT"))).RetryAfter);
        // A 200 with HTML, a 500 (its code shown in the message) and an unknown JSON shape each
        // get their own message.
        Assert.Contains("didn't answer", (await Fetch((200, "<html>", "text/html", null))).Status.Message);
        Assert.Contains("(500)", (await Fetch((500, "", null, null))).Status.Message);
        Assert.Contains("update is needed", (await Fetch((200, "{}", "application/json", null))).Status.Message);
        var offline = await new CodexUsageProvider(new FakeHttp(default, new HttpRequestException())).FetchAsync(home, Now, default);
        Assert.Equal("Can't reach ChatGPT right now.", offline.Status.Message);
    }

    [Fact]
    public async Task CodexUsageProvider_reads_the_auth_file_states_without_a_call()
    {
        using var t = new TempDir();
        var http = new FakeHttp((200, CodexAnswer, null, null));
        var provider = new CodexUsageProvider(http);

        // A missing or unparsable auth.json reads as signed out, and an API-key-only file gets its
        // own message. A token expiring exactly at Now is already expired. None of these makes a
        // call.
        Assert.Equal(UsageStatus.SignedOut, (await provider.FetchAsync(t["none"], Now, default)).Status);
        t.Write("broken/auth.json", "{ half");
        Assert.Equal(UsageStatus.SignedOut, (await provider.FetchAsync(t["broken"], Now, default)).Status);
        t.Write("key/auth.json", """{"OPENAI_API_KEY":"sk-1"}""");
        Assert.Contains("API key", (await provider.FetchAsync(t["key"], Now, default)).Status.Message);
        Assert.Equal(UsageStatus.Expired, (await provider.FetchAsync(CodexHome(t, Now), Now, default)).Status);
        Assert.Empty(http.Asked);
    }

    [Fact]
    public void MeterProfile_picks_the_tray_and_meter_only_profile()
    {
        Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid();
        // The first argument wins when it is in the last list. Otherwise the first entry of the
        // middle list that is in the last list wins. With neither, a single entry wins and two
        // give null.
        Assert.Equal(b, MeterProfile.Tray(b, [], [a, b]));
        Assert.Equal(b, MeterProfile.Tray(c, [c, b], [a, b]));
        Assert.Equal(a, MeterProfile.Tray(null, [], [a]));
        Assert.Null(MeterProfile.Tray(null, [], [a, b]));

        var profiles = new[] { (a, Now), (b, Now.AddDays(-1)) };
        // The first argument wins if listed, else the second. With neither, b is picked from the
        // list, and an empty list gives null.
        Assert.Equal(a, MeterProfile.MeterOnly(a, b, profiles));
        Assert.Equal(a, MeterProfile.MeterOnly(c, a, profiles));
        Assert.Equal(b, MeterProfile.MeterOnly(c, c, profiles));
        Assert.Null(MeterProfile.MeterOnly(a, a, []));
    }

    [Fact]
    public void PollingState_spaces_polls_backs_off_and_honours_retry_after()
    {
        var state = new PollingState();
        Assert.True(state.IsDue(Now, meterOpen: false, PollingState.Trigger.Scheduled));
        state.Started(Now);
        // A poll in flight blocks even a manual trigger.
        Assert.False(state.IsDue(Now, false, PollingState.Trigger.Manual));
        state.Finished(Now, allFailed: false);
        // After a success, polls are 60 s apart with the meter open and more than 4 minutes apart
        // with it closed.
        Assert.False(state.IsDue(Now.AddSeconds(59), true, PollingState.Trigger.Scheduled));
        Assert.True(state.IsDue(Now.AddSeconds(60), true, PollingState.Trigger.Scheduled));
        Assert.False(state.IsDue(Now.AddMinutes(4), false, PollingState.Trigger.Scheduled));

        state.Started(Now);
        state.Finished(Now, allFailed: true);
        state.Started(Now);
        state.Finished(Now, allFailed: true);
        // Two failures in a row hold scheduled polls for over 3 minutes but no more than 4, and
        // Forced skips that back-off. Ten failures give 30 minutes.
        Assert.False(state.IsDue(Now.AddMinutes(3), true, PollingState.Trigger.Scheduled));
        Assert.True(state.IsDue(Now.AddMinutes(3), true, PollingState.Trigger.Forced));
        Assert.True(state.IsDue(Now.AddMinutes(4), true, PollingState.Trigger.Scheduled));
        Assert.Equal(TimeSpan.FromMinutes(30), PollingState.Backoff(10));

        state.Started(Now);
        // A 1 s Retry-After is raised to the minimum, which holds even Forced polls past 4 minutes
        // but not 5. Manual ignores it.
        state.Finished(Now, allFailed: false, retryAfter: TimeSpan.FromSeconds(1));
        Assert.False(state.IsDue(Now.AddMinutes(4), true, PollingState.Trigger.Forced));
        Assert.True(state.IsDue(Now.AddMinutes(4), true, PollingState.Trigger.Manual));
        Assert.True(state.IsDue(Now.AddMinutes(5), true, PollingState.Trigger.Forced));
    }

    [Fact]
    public void UsageAlerts_fire_the_highest_crossed_level_once_per_window_and_reset()
    {
        var alerts = new UsageAlerts();
        var resets = Now.AddHours(2);
        var high = Snapshot(UsageStatus.Ok, Session(96, resets), Week(50));

        // Only the highest crossed level fires: 96% gives threshold 95, and the weekly 50% gives
        // none. The body names the other profile's share left.
        var fired = Assert.Single(alerts.Check(high, "Work", true, ("Home", 70), Now));
        Assert.Equal((UsageWindowKind.Session, 95, "Work: 96% used"), (fired.Kind, fired.Threshold, fired.Title));
        Assert.Equal("Work has used 96% of its session limit. Resets in 2h. Home has 70% left.", fired.Body);
        Assert.Empty(alerts.Check(high, "Work", true, null, Now));
        // A lower reading in the same window stays quiet, while a new reset time starts a new
        // window and fires again.
        Assert.Empty(alerts.Check(Snapshot(UsageStatus.Ok, Session(85, resets)), "Work", true, null, Now));
        Assert.Single(alerts.Check(Snapshot(UsageStatus.Ok, Session(85, resets.AddHours(5))), "Work", true, null, Now));
        // Nothing fires with alerts off or with an Expired status.
        Assert.Empty(new UsageAlerts().Check(high, "Work", false, null, Now));
        Assert.Empty(new UsageAlerts().Check(high with { Status = UsageStatus.Expired }, "Work", true, null, Now));

        // 25 hours after the first reset its key is gone, while the key whose reset was 20 hours
        // ago stays.
        alerts.Prune(resets.AddHours(25));
        Assert.Single(alerts.FiredKeys);
        alerts.Forget(Id);
        Assert.Empty(alerts.FiredKeys);
    }

    [Fact]
    public void UsageFormat_Line_shows_numbers_stale_numbers_or_the_status()
    {
        var windows = new[] { Session(47, Now.AddMinutes(124)), Week(74.5) };
        // With no snapshot, a locked profile shows "Locked" and an unlocked one shows nothing.
        Assert.Equal("Locked", UsageFormat.Line(null, true, Now));
        Assert.Null(UsageFormat.Line(null, false, Now));
        Assert.Equal("Session 47% · resets 2h 4m · Week 75%", UsageFormat.Line(Snapshot(UsageStatus.Ok, windows), false, Now));
        // An Expired snapshot still shows its numbers, marked with their age, and 74.5 rounds to
        // 75.
        Assert.Equal("Session 47% · resets 2h 4m · Week 75% · updated 3 min ago",
            UsageFormat.Line(Snapshot(UsageStatus.Expired, windows), false, Now));
        Assert.Equal(UsageStatus.SignedOut.Message, UsageFormat.Line(Snapshot(UsageStatus.SignedOut), false, Now));
        // 1530 minutes is 25 h 30 m, shown as "1d 1h" with the minutes dropped.
        Assert.Equal("1d 1h", UsageFormat.Countdown(Now.AddMinutes(1530), Now));
    }
}
