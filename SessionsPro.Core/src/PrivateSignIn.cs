using System.Text.RegularExpressions;

namespace SessionsPro.Core;

/// <summary>
/// “Private window” sign-in, deliberately independent of the browser profiles so it can’t disturb
/// any install: the sign-in link from `codex login` opens in a private window of an installed
/// browser, and only a link whose callback is our own loopback is accepted.
/// </summary>
public static class PrivateSignIn
{
    /// <summary>Browser fallback order.</summary>
    public static readonly BrowserKind[] Fallbacks =
        [BrowserKind.Edge, BrowserKind.Chrome, BrowserKind.Firefox, BrowserKind.Brave];

    /// <summary>
    /// The image name of each browser, for the caller to locate the installed executable; an
    /// unknown value throws rather than guessing.
    /// </summary>
    public static string ExeName(BrowserKind kind) => kind switch
    {
        BrowserKind.Edge => "msedge.exe",
        BrowserKind.Chrome => "chrome.exe",
        BrowserKind.Firefox => "firefox.exe",
        BrowserKind.Brave => "brave.exe",
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>The browser to lead with: the Windows default when it is a known browser, else null
    /// and the caller walks <see cref="Fallbacks"/>.</summary>
    public static BrowserKind? KindFromProgId(string? progId)
    {
        // Prefix matching, case-insensitive, so suffixed ProgIds such as a versioned or
        // per-install variant still map to their browser.
        if (string.IsNullOrEmpty(progId)) return null;
        if (progId.StartsWith("MSEdge", StringComparison.OrdinalIgnoreCase)) return BrowserKind.Edge;
        if (progId.StartsWith("ChromeHTML", StringComparison.OrdinalIgnoreCase)) return BrowserKind.Chrome;
        if (progId.StartsWith("Firefox", StringComparison.OrdinalIgnoreCase)) return BrowserKind.Firefox;
        if (progId.StartsWith("BraveHTML", StringComparison.OrdinalIgnoreCase)) return BrowserKind.Brave;
        return null;
    }

    /// <summary>
    /// The pure decision, given which browsers are actually installed: prefer the default when it
    /// is installed and known, else the fallback order, else decline.
    /// </summary>
    public static (BrowserKind Kind, string Exe)? Choose(
        BrowserKind? defaultKind, Func<BrowserKind, string?> installedExe)
    {
        // The default leads and is removed from the fallbacks so it is never probed twice.
        var order = defaultKind is { } d
            ? new[] { d }.Concat(Fallbacks.Where(k => k != d))
            : Fallbacks;
        foreach (var k in order)
        {
            // A null or empty path means not installed, and the next browser in order is tried.
            var exe = installedExe(k);
            if (!string.IsNullOrEmpty(exe)) return (k, exe);
        }
        // Null when no known browser is installed, so the caller declines instead of opening
        // anything.
        return null;
    }

    /// <summary>Arguments opening a brand-new private window.</summary>
    public static IReadOnlyList<string> PrivateWindowArguments(BrowserKind kind, string url) => kind switch
    {
        BrowserKind.Edge => ["--inprivate", "--new-window", url],
        BrowserKind.Chrome or BrowserKind.Brave => ["--incognito", "--new-window", url],
        BrowserKind.Firefox => ["-private-window", url],
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>
    /// The environment for `codex login`: the profile’s own Codex home, and no browser opened by
    /// the CLI itself.
    /// </summary>
    public static IReadOnlyList<(string Name, string Value)> LoginEnvironment(Profile profile) =>
    [
        ("CODEX_HOME", profile.CodexHome),
        ("BROWSER", "none"),
    ];

    /// <summary>The sign-in link from a `codex login` output line, or null.</summary>
    public static string? SignInLink(string? line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        var m = Link().Match(line);
        if (!m.Success || !Uri.TryCreate(m.Value, UriKind.Absolute, out var uri)) return null;
        // Only an HTTPS link to the expected host passes; any other scheme or host returns null.
        if (uri.Scheme != Uri.UriSchemeHttps || !string.Equals(uri.Host, "auth.openai.com", StringComparison.OrdinalIgnoreCase))
            return null;
        // The callback must be OUR loopback — never another application’s.
        if (!Regex.IsMatch(Uri.UnescapeDataString(uri.Query),
                @"redirect_uri=http://(127\.0\.0\.1|localhost):\d+/auth/callback(&|$)"))
            return null;
        // AbsoluteUri returns the normalised form of the parsed link, not the raw matched text.
        return uri.AbsoluteUri;
    }

    /// <summary>Human words for a failed sign-in attempt.</summary>
    public static string FailureMessage(string output) =>
        Regex.IsMatch(output, @"address.*in use|10048|AddrInUse", RegexOptions.IgnoreCase)
            ? "Another sign-in is still waiting for its browser window. Finish or close it, then try again."
            : "The sign-in didn’t finish. Try again.";

    /// <summary>
    /// The match stops at the first whitespace, so trailing text on the output line is not part of
    /// the link.
    /// </summary>
    private static Regex Link() => new(@"https://auth\.openai\.com/oauth/authorize\?\S+",
        RegexOptions.CultureInvariant);
}
