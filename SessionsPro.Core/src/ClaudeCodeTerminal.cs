namespace SessionsPro.Core;

/// <summary>
/// The pieces of “Launch Claude Code” for a profile: a terminal running <c>claude</c>
/// with the profile’s CLAUDE_CONFIG_DIR. Pure: the process start lives in the UI so
/// this stays unit-testable. The command reports when Claude Code isn’t installed.
/// </summary>
public static class ClaudeCodeTerminal
{
    /// <summary>Longer profile names are cut to this length in the window title.</summary>
    public const int MaxNameLength = 60;

    /// <summary>Reduces the profile name to letters, digits, '-', '.', '_' and single spaces, so it can’t
    /// break cmd’s parsing of the generated command line (`&amp;` becomes ` and `). An empty result becomes “Profile”.</summary>
    public static string SafeName(string name) {
        var spelledOut = (name ?? "").Replace("&", " and ");
        var builder = new System.Text.StringBuilder(spelledOut.Length);
        foreach (var ch in spelledOut)
            if (char.IsLetterOrDigit(ch) || (ch is '-' or '.' or '_')) builder.Append(ch);
            else if ((ch == ' ' || char.IsWhiteSpace(ch)) && builder.Length > 0 && builder[builder.Length - 1] != ' ') builder.Append(' ');
        var s = builder.ToString().Trim();
        if (s.Length > MaxNameLength) s = s.Substring(0, MaxNameLength).TrimEnd();
        return s.Length == 0 ? "Profile" : s;
    }

    /// <summary>The cmd.exe argument line: sets the window title, prints the profile name and
    /// CLAUDE_CONFIG_DIR, then runs <c>claude</c> or says where to get it when it isn’t installed.</summary>
    public static string CmdArguments(string profileName) {
        var safe = SafeName(profileName);
        return $"/k title Claude Code — {safe} & echo Claude Code profile: {safe} & set CLAUDE_CONFIG_DIR & echo. & "
            + "(where claude >nul 2>nul && claude || echo Claude Code is not installed. See https://docs.claude.com/claude-code)";
    }
}
