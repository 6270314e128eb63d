using System.Globalization;
using System.Text.RegularExpressions;

namespace SessionsPro.Core;

/// <summary>
/// Tells the multi-account world which profile the user is signing in. We learn that
/// from Claude Desktop's own log rather than from the browser redirect, because the
/// redirect is what we are trying to avoid owning: editing it is what breaks sign-in,
/// and a browser has no reliable per-profile memory besides.
///
/// The official app is the authority on who signed in. It writes the sign-in it is
/// about to do — "[Auth] Using system browser for: &lt;host&gt;" — and then waits. The
/// browser returns the user to the loginCallback the official app itself handed out,
/// and the official app logs "[SSO] System browser login successful"; on a failed
/// exchange it logs "[Auth] Login failed with code: invalid_grant" instead.
///
/// So the profile whose official app has, within the sign-in window, announced a sign-in
/// is the profile that is signing in — and the caller confirms by watching that the profile
/// comes out signed in. Pairing the announcement with that success instead is what broke
/// this in practice: a PKCE code is single-use, a retried callback comes back
/// "invalid_grant", and a pairing that needed the success then found nothing to carry
/// home — so no sign-in at all was ever detected.
/// </summary>
public static partial class SignIn
{
    /// <summary>
    /// How long a sign-in the official app announced stays eligible to be carried home.
    /// Claude's own callback wait runs several minutes; this only has to bridge the gap
    /// between Claude logging the browser hand-off and our forwarding of the callback.
    /// </summary>
    public static readonly TimeSpan SignInWindow = TimeSpan.FromMinutes(15);

    /// <summary>
    /// The log line Claude Desktop writes when it opens a sign-in browser. It is written
    /// before the browser even appears, so it names one instant: the sign-in began then.
    /// </summary>
    internal const string SignInStartedMarker = "[Auth] Using system browser for:";

    /// <summary>
    /// The profiles the official app has announced a sign-in in, as candidates for the
    /// callback in hand, newest announcement first.
    ///
    /// On a shared computer nothing names the sign-in before it happens: two people each
    /// start their own, and neither can see which is theirs. Claude's own log is the only
    /// record of who announced and when, so this is the comparison that settles the
    /// question. <paramref name="delivered"/> holds, per profile, the announcement each
    /// has already been sent — so an announcement is matched at most once, and a sign-in
    /// that has already gone home cannot be carried over and over by the logins after it.
    /// </summary>
    public static List<Waiting> ProfilesAwaitingSignIn(
        IEnumerable<Profile> profiles,
        DateTime nowLocal,
        IReadOnlyDictionary<Guid, DateTime>? delivered = null)
    {
        var candidates = new List<Waiting>();
        foreach (Profile profile in profiles)
        {
            DateTime? started;
            try
            {
                started = LastSignInStart(Path.Combine(profile.DataDirectory, "logs", "main.log"));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue; // a profile whose log cannot be read is one less candidate, not a failure
            }
            if (started is not { } at) continue;

            // At exactly fifteen minutes old an announcement still counts; only a strictly larger
            // gap drops it.
            if (nowLocal - at > SignInWindow) continue;    // attempted and abandoned
            // An announcement up to one minute in the future is tolerated; anything later than
            // that is treated as a bad clock and skipped.
            if (nowLocal < at.AddMinutes(-1)) continue;    // clock skew

            // A recorded delivery at or after this announcement means it was already sent; a newer
            // announcement than the recorded one is eligible again.
            if (delivered is not null &&
                delivered.TryGetValue(profile.Id, out DateTime sent) && sent >= at)
                continue; // already carried home

            candidates.Add(new Waiting(profile, at));
        }
        // Sorting by announcement time puts the freshest sign-in first, so ProfileAwaitingSignIn
        // and a single-candidate Decide both pick the newest.
        return candidates.OrderByDescending(w => w.StartedAt).ToList();
    }

    /// <summary>
    /// The profile with the newest sign-in awaiting its callback, or null when there is none.
    /// </summary>
    public static Profile? ProfileAwaitingSignIn(IEnumerable<Profile> profiles, DateTime nowLocal)
    {
        // No candidates gives a null profile.
        return ProfilesAwaitingSignIn(profiles, nowLocal)
            .FirstOrDefault()?.Profile;
    }

    /// <summary>A profile's unresolved sign-in, as a candidate.</summary>
    public sealed record Waiting(Profile Profile, DateTime StartedAt);

    /// <summary>
    /// When the official app most recently began a sign-in, or null when it never has.
    /// Only the tail is read — a busy log can run to hundreds of megabytes, and a
    /// sign-in announced days ago is not one to act on in any case.
    /// </summary>
    public static DateTime? LastSignInStart(string logFile)
    {
        if (!File.Exists(logFile)) return null;

        DateTime? latest = null;
        // The tail is reversed so the scan can stop at the newest matching line instead of parsing
        // the whole window.
        foreach (string line in TailLines(logFile, maxBytes: 64 * 1024).Reverse())
        {
            if (!line.Contains(SignInStartedMarker, StringComparison.Ordinal)) continue;
            // The first 19 characters must be a "yyyy-MM-dd HH:mm:ss" stamp; a marker line without
            // one is passed over and older lines are tried.
            if (line.Length >= 19 &&
                DateTime.TryParseExact(line[..19], "yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime ts))
            {
                latest = ts; // reading from the end: the first match is the newest
                break;
            }
        }
        return latest;
    }

    /// <summary>
    /// Whether Claude Desktop believes this profile is signed in RIGHT NOW, taken from the
    /// newest "Login-state transition" in its log: <c>loggedOut: false</c> means signed in,
    /// <c>loggedOut: true</c> signed out, and null means the log says nothing either way.
    ///
    /// This is what config.json's lastKnownAccountUuid is not. That key outlives a sign-out,
    /// so IsSignedIn keeps answering true after the user has actually signed out. On a shared
    /// computer the same account can be live in several profiles at once, every one still
    /// holding lastKnownAccountUuid from its last sign-in. The log is the evidence the
    /// official app wrote about itself.
    ///
    /// Null is not "signed out". Claude only writes a transition when the state changes, so a
    /// profile that has been signed in since before the log was created has none to read.
    /// The caller falls back to config.json when this answers null.
    /// </summary>
    public static bool? SignedInNow(string dataDirectory)
    {
        // The newest transition in the log is the current state: every later line that
        // has anything to say at all says the same thing about it.
        var newest = LoginStates(dataDirectory).LastOrDefault();
        // A default timestamp only arises from an empty list, since every parsed entry has a real
        // date, so it stands for "no transition found".
        return newest.At == default ? null : newest.LoggedIn;
    }

    /// <summary>Whether this profile's official app has logged being signed in at or after <paramref name="startedAt"/>.</summary>
    /// <remarks>
    /// Non-resetting so polling it on a timer is safe: a sign-in already complete when its log was first opened stays signed in,
    /// and still counts.
    /// </remarks>
    public static bool SignedInSince(string dataDirectory, DateTime startedAt)
    {
        // Any signed-in transition at or after the start counts, even if a later sign-out followed
        // it.
        var states = LoginStates(dataDirectory);
        // Every transition after `startedAt`, not just boundary crossings.
        return states.Any(s => s.LoggedIn &&
            s.At >= startedAt);
    }

    /// <summary>Every login-state transition in the tail of the profile's log, oldest first.</summary>
    private static List<(DateTime At, bool LoggedIn)> LoginStates(string dataDirectory)
    {
        var states = new List<(DateTime, bool)>();
        string logFile = Path.Combine(dataDirectory, "logs", "main.log");
        if (!File.Exists(logFile)) return states;

        try
        {
            // Unlike LastSignInStart, read errors are caught here, so an unreadable log yields an
            // empty list rather than an exception.
            foreach (string line in TailLines(logFile, maxBytes: 64 * 1024))
            {
                Match match = LoginState().Match(line);
                if (!match.Success || line.Length < 19 ||
                    !DateTime.TryParseExact(line[..19], "yyyy-MM-dd HH:mm:ss",
                        CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime at))
                    continue;

                // Group 1 is the second true/false in the line, the new loggedOut value, so
                // "false" there means signed in.
                states.Add((at, match.Groups[1].Value == "false"));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable tail is no states at all, and null — "the log says nothing" —
            // is exactly what that means.
        }

        return states;
    }

    /// <summary>
    /// The first true/false is skipped and only the value after it is captured; \W+ spans whatever
    /// punctuation separates the two.
    /// </summary>
    [GeneratedRegex(@"Login-state transition \(loggedOut: (?:true|false)\W+(true|false)")]
    private static partial Regex LoginState();

    /// <summary>
    /// The claude:// link a second launch of Claude Desktop hands to the one already
    /// running, picked out of the raw message — or null when there is none.
    ///
    /// Claude delivers a sign-in's callback this way even while it has no sign-in of its
    /// own in hand: a callback left over from an abandoned hand-off can land while the
    /// user is mid sign-in on another profile, and Claude forwards it anyway.
    ///
    /// Whether the message is a length-prefixed string or UTF-8 with a BOM, the link is
    /// the one contiguous run of URL characters in there.
    /// </summary>
    public static string? LinkFromSingleInstanceMessage(string payload)
    {
        Match match = ClaudeLink().Match(payload);
        return match.Success ? match.Value : null;
    }

    /// <summary>
    /// The link ends at whitespace, a NUL or a double quote, so padding and length prefixes around
    /// it are excluded.
    /// </summary>
    [GeneratedRegex(@"claude://[^\s\x00""]+")]
    private static partial Regex ClaudeLink();

    /// <summary>
    /// The lines from <paramref name="maxBytes"/> before the end of the file onward. The
    /// first line after a mid-file seek is usually partial, and is dropped.
    /// </summary>
    private static IEnumerable<string> TailLines(string path, int maxBytes)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        // With a file shorter than maxBytes, reading starts at zero and no line is dropped;
        // otherwise the 64 KB example reads the last 65,536 bytes.
        long start = Math.Max(0, stream.Length - maxBytes);
        // The file is opened with ReadWrite and Delete sharing so the official app can keep
        // writing or rotating the log while it is read.
        stream.Seek(start, SeekOrigin.Begin);

        using var reader = new StreamReader(stream);
        string[] lines = reader.ReadToEnd().Split('\n');
        // A trailing newline leaves an empty last entry, which callers skip because it cannot
        // match.
        return start > 0 ? lines.Skip(1) : lines;
    }
}

/// <summary>
/// Recognises a link that arrives again shortly after the same link was delivered, so it
/// is not handled twice.
/// </summary>
public sealed class LinkDeduplicator
{
    private readonly TimeSpan _window;
    private string? _last;
    private DateTime _lastAt;

    public LinkDeduplicator(TimeSpan? window = null)
    {
        // Without a window the default is five seconds.
        _window = window ?? TimeSpan.FromSeconds(5);
    }

    /// <summary>Whether this link is not a repeat; a new link is recorded as delivered.</summary>
    public bool IsNew(string link, DateTime now)
    {
        // A repeat within the window does not refresh the timestamp, so the window runs from the
        // first delivery, not the latest arrival.
        if (IsRepeat(link, now)) return false;
        Delivered(link, now);
        return true;
    }

    /// <summary>Whether this is the last delivered link, arriving again within the window.</summary>
    public bool IsRepeat(string link, DateTime now) => _last == link && now - _lastAt < _window;

    /// <summary>Records that this link has been delivered.</summary>
    public void Delivered(string link, DateTime now)
    {
        _last = link;
        _lastAt = now;
    }
}

/// <summary>
/// Which of the profiles awaiting a sign-in a given callback belongs to, with the
/// bookkeeping the router keeps across callbacks: which announcement each profile has
/// already been delivered, so a sign-in that has gone home cannot be carried a second time.
///
/// No profile waiting sends the link to the primary Claude; exactly one waiting carries
/// it to that profile; several waiting is never a guess — that is what fed one profile's
/// codeVerifier to another — so the user is asked.
/// </summary>
public sealed class SignInTracker
{
    // The announcement each profile has already been delivered, keyed by profile id.
    private readonly Dictionary<Guid, DateTime> _delivered = [];

    /// <summary>What to do with a sign-in callback, judged from every profile's log.</summary>
    public abstract record Decision
    {
        /// <summary>Exactly one profile owns the sign-in: carry the callback home to it.</summary>
        /// <param name="Profile">The profile whose sign-in this callback belongs to.</param>
        /// <param name="SignInStartedAt">
        /// The announcement this callback resolves — what the caller records as delivered.
        /// </param>
        public sealed record ToProfile(Profile Profile, DateTime? SignInStartedAt) : Decision;

        /// <summary>No profile is awaiting a sign-in: hand the link to the primary Claude,
        /// without guessing a profile for it.</summary>
        public sealed record ToPrimary : Decision;

        /// <summary>Several profiles are awaiting a sign-in: the user has to say which profile
        /// the callback belongs to before it is delivered.</summary>
        public sealed record Ask(IReadOnlyList<SignIn.Waiting> Candidates) : Decision;
    }

    /// <summary>Decides where a callback belongs. Record the delivery separately, with <see cref="Delivered"/>.</summary>
    public Decision Decide(IEnumerable<Profile> profiles, DateTime nowLocal)
    {
        // Passing the delivered map makes announcements already sent drop out before counting, so
        // one sign-in is never routed twice.
        var waiting = SignIn.ProfilesAwaitingSignIn(profiles, nowLocal, _delivered);
        return waiting.Count switch
        {
            0 => new Decision.ToPrimary(),
            1 => new Decision.ToProfile(waiting[0].Profile, waiting[0].StartedAt),
            _ => new Decision.Ask(waiting),
        };
    }

    /// <summary>Records that this callback has been sent to <paramref name="profile"/>, so it is no longer waiting there.</summary>
    public void Delivered(Profile profile, DateTime? startedAt)
    {
        // A null start records nothing, so a profile delivered without a known announcement stays
        // eligible.
        if (startedAt is { } at) _delivered[profile.Id] = at;
    }
}

/// <summary>
/// The warning for bringing up the regular Claude while the router is not active.
///
/// A signed-out open always warns. A signed-in open warns once, and stays quiet after that
/// until the router takes over again and re-arms it.
/// </summary>
public sealed class RegularClaudeWarning
{
    // The sign-in starts already warned for, keyed by profile id, so that a second sign-in
    // gets its own warning while the same start is not warned for twice.
    private readonly Dictionary<Guid, DateTime> _warnedStarts = [];
    private bool _warnedThisTime;

    /// <summary>
    /// Re-arms the warning when the router takes over again.
    /// </summary>
    public void RouterActive() => _warnedThisTime = false;

    /// <summary>
    /// Whether this open should be accompanied by the warning. Never while the router is
    /// active; always when signed out; once when signed in.
    /// </summary>
    public bool OnOpen(bool routerActive, bool signedIn)
    {
        if (routerActive) return false;

        if (!signedIn)
        {
            // Signing out sets the flag too, so a following signed-in open stays quiet until
            // RouterActive re-arms it.
            _warnedThisTime = true;
            return true;
        }

        if (_warnedThisTime) return false;
        _warnedThisTime = true;
        return true;
    }

    /// <summary>
    /// Returns sign-ins that became visible on the regular copy for the first time.
    /// A start already warned for is ignored, while a newer start gets its own line.
    /// Any new start also marks the warning as given this time.
    /// </summary>
    public List<SignIn.Waiting> NewSignInStarts(
        bool routerActive,
        IEnumerable<SignIn.Waiting> waiting)
    {
        if (routerActive) return [];

        // A profile is new if never seen or if its start is later than the one already warned for;
        // an equal start is skipped.
        List<SignIn.Waiting> starts = waiting
            .Where(w => !_warnedStarts.TryGetValue(w.Profile.Id, out DateTime seen) || seen < w.StartedAt)
            .ToList();

        foreach (SignIn.Waiting start in starts)
            _warnedStarts[start.Profile.Id] = start.StartedAt;
        if (starts.Count > 0) _warnedThisTime = true;

        return starts;
    }
}
