namespace SessionsPro.Core.Tests;

public class SignInTests : IDisposable
{
    private readonly TempDir _t = new();
    private static readonly DateTime Now = new(2026, 12, 14, 12, 0, 0);

    public void Dispose() => _t.Dispose();

    private static string Stamp(DateTime at) => at.ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>A profile whose Claude log holds these lines.</summary>
    private Profile ProfileWithLog(string name, params string[] lines)
    {
        var profile = new Profile { Name = name, DataDirectory = _t[name] };
        _t.Write($"{name}/logs/main.log", string.Join("\n", lines) + "\n");
        return profile;
    }

    private Profile Announced(string name, DateTime at) =>
        ProfileWithLog(name, $"{Stamp(at)} [info] [Auth] Using system browser for: claude.ai");

    /// <summary>
    /// The flag is the state after the change, so Transition(at, true) writes "loggedOut: false
    /// -&gt; true" and marks a sign-out.
    /// </summary>
    private static string Transition(DateTime at, bool loggedOut) =>
        $"{Stamp(at)} [info] Login-state transition (loggedOut: {(!loggedOut).ToString().ToLower()} -> {loggedOut.ToString().ToLower()})";

    [Fact]
    public void IsSignedInNow_follows_the_newest_log_transition_then_config()
    {
        var config = """{"lastKnownAccountUuid":"abc"}""";
        // The newer sign-out outweighs both the earlier sign-in and the account id in config.json.
        var signedOut = ProfileWithLog("out", Transition(Now.AddHours(-2), false), Transition(Now.AddHours(-1), true));
        _t.Write("out/config.json", config);
        var signedIn = ProfileWithLog("in", Transition(Now.AddHours(-1), false));
        // With no transition in the log, config.json decides: an account id counts as signed in,
        // while an empty one or a missing directory does not.
        var configOnly = ProfileWithLog("cfg", "nothing to say");
        _t.Write("cfg/config.json", config);
        _t.Write("blank/config.json", """{"lastKnownAccountUuid":""}""");

        Assert.False(ProfileSignIn.IsSignedInNow(signedOut.DataDirectory));
        Assert.True(ProfileSignIn.IsSignedInNow(signedIn.DataDirectory));
        Assert.True(ProfileSignIn.IsSignedInNow(configOnly.DataDirectory));
        Assert.False(ProfileSignIn.IsSignedInNow(_t["blank"]));
        Assert.False(ProfileSignIn.IsSignedInNow(_t["missing"]));
    }

    [Fact]
    public void SignedInSince_and_LastSignInStart_read_the_log()
    {
        // Only stamped lines for claude.ai count, so the unstamped line and the one for "x" are
        // skipped and -3 minutes is the newest start.
        var p = ProfileWithLog("p",
            $"{Stamp(Now.AddMinutes(-9))} [Auth] Using system browser for: claude.ai",
            $"no stamp [Auth] Using system browser for: claude.ai",
            Transition(Now.AddMinutes(-5), false),
            $"{Stamp(Now.AddMinutes(-3))} [Auth] Using system browser for: claude.ai",
            "[Auth] Using system browser for: x");

        Assert.Equal(Now.AddMinutes(-3), SignIn.LastSignInStart(Path.Combine(p.DataDirectory, "logs", "main.log")));
        // The sign-in transition at -5 minutes falls after -6 but before -4.
        Assert.True(SignIn.SignedInSince(p.DataDirectory, Now.AddMinutes(-6)));
        Assert.False(SignIn.SignedInSince(p.DataDirectory, Now.AddMinutes(-4)));
        Assert.Null(SignIn.LastSignInStart(_t["none.log"]));
    }

    [Fact]
    public void ProfilesAwaitingSignIn_keeps_fifteen_minutes_and_a_minute_of_skew_newest_first()
    {
        // The window keeps a start exactly 15 minutes back and 50 seconds ahead. One second older,
        // or two minutes ahead, drops out.
        var older = Announced("older", Now.AddMinutes(-15));
        var newer = Announced("newer", Now.AddSeconds(50));
        var stale = Announced("stale", Now.AddMinutes(-15).AddSeconds(-1));
        var future = Announced("future", Now.AddMinutes(2));
        var quiet = ProfileWithLog("quiet", "nothing");

        var waiting = SignIn.ProfilesAwaitingSignIn([older, stale, future, quiet, newer], Now);

        Assert.Equal([newer, older], waiting.Select(w => w.Profile));
        Assert.Same(newer, SignIn.ProfileAwaitingSignIn([older, newer], Now));
        // A profile whose start time is already in the delivered map is left out.
        var delivered = new Dictionary<Guid, DateTime> { [newer.Id] = Now.AddSeconds(50) };
        Assert.Equal([older], SignIn.ProfilesAwaitingSignIn([older, newer], Now, delivered).Select(w => w.Profile));
    }

    [Fact]
    public void LinkFromSingleInstanceMessage_picks_the_claude_link_out_of_the_message()
    {
        // The link is taken from the quoted argument, ignoring the text around it.
        Assert.Equal("claude://login/callback?code=1&state=2",
            SignIn.LinkFromSingleInstanceMessage("\u0004\0C:\\claude.exe --flag \"claude://login/callback?code=1&state=2\"\0rest"));
        Assert.Null(SignIn.LinkFromSingleInstanceMessage("C:\\claude.exe --flag"));
    }

    [Fact]
    public void SignInTracker_sends_one_waiting_home_asks_for_several_and_never_twice()
    {
        var tracker = new SignInTracker();
        var a = Announced("a", Now.AddMinutes(-2));
        // With nothing waiting, the link goes to the primary instance.
        Assert.IsType<SignInTracker.Decision.ToPrimary>(tracker.Decide([ProfileWithLog("q", "x")], Now));

        var one = Assert.IsType<SignInTracker.Decision.ToProfile>(tracker.Decide([a], Now));
        Assert.Equal((a, Now.AddMinutes(-2)), (one.Profile, one.SignInStartedAt));
        tracker.Delivered(a, one.SignInStartedAt);
        // Once that start is delivered, the same start no longer routes to a.
        Assert.IsType<SignInTracker.Decision.ToPrimary>(tracker.Decide([a], Now));

        var b = Announced("b", Now.AddMinutes(-1));
        var c = Announced("c", Now.AddMinutes(-4));
        var ask = Assert.IsType<SignInTracker.Decision.Ask>(tracker.Decide([a, b, c], Now));
        Assert.Equal([b, c], ask.Candidates.Select(w => w.Profile));
        // Delivering with no start time doesn't mark b, so both b and c are still offered.
        tracker.Delivered(b, null);
        Assert.IsType<SignInTracker.Decision.Ask>(tracker.Decide([b, c], Now));
    }

    [Fact]
    public void LinkDeduplicator_drops_the_same_link_within_its_window()
    {
        var dedup = new LinkDeduplicator();
        Assert.True(dedup.IsNew("claude://a", Now));
        // The window is five seconds: at 4 s the link is dropped, and at exactly 5 s it is new
        // again. Other links are tracked on their own.
        Assert.False(dedup.IsNew("claude://a", Now.AddSeconds(4)));
        Assert.True(dedup.IsNew("claude://a", Now.AddSeconds(5)));
        Assert.True(dedup.IsNew("claude://b", Now.AddSeconds(6)));
        Assert.False(dedup.IsRepeat("claude://a", Now.AddSeconds(6)));
    }

    [Fact]
    public void RegularClaudeWarning_warns_signed_out_always_signed_in_once_and_new_starts_once()
    {
        var warning = new RegularClaudeWarning();
        // An active router silences the warning. Signed out, it warns on every open. Signed in, it
        // warns once until RouterActive() rearms it.
        Assert.False(warning.OnOpen(routerActive: true, signedIn: false));
        Assert.True(warning.OnOpen(routerActive: false, signedIn: true));
        Assert.False(warning.OnOpen(routerActive: false, signedIn: true));
        Assert.True(warning.OnOpen(routerActive: false, signedIn: false));
        warning.RouterActive();
        Assert.True(warning.OnOpen(routerActive: false, signedIn: true));

        var p = new Profile { Name = "p" };
        var first = new SignIn.Waiting(p, Now);
        // Each start time is reported once, and a later StartedAt for the same profile counts as
        // new.
        Assert.Empty(warning.NewSignInStarts(routerActive: true, [first]));
        Assert.Equal([first], warning.NewSignInStarts(routerActive: false, [first]));
        Assert.Empty(warning.NewSignInStarts(routerActive: false, [first]));
        var again = first with { StartedAt = Now.AddMinutes(1) };
        Assert.Equal([again], warning.NewSignInStarts(routerActive: false, [again]));
    }
}
