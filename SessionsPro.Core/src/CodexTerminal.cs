namespace SessionsPro.Core;

/// <summary>
/// "Open Codex CLI": a console window with the selected profile's CODEX_HOME set, so
/// terminal use inherits the profile.
/// </summary>
public static class CodexTerminal
{
    public const int MaxNameLength = 60;
    /// <summary>Environment variable that holds the bundled Codex CLI's path.</summary>
    public const string CliVariable = "SESSIONSPRO_CODEX";

    /// <summary>
    /// A display name made safe for the window title and the confirmation line: letters, digits,
    /// space, dash, dot and underscore only, so nothing reaches the shell as syntax.
    /// </summary>
    public static string SafeName(string name)
    {
        var cleaned = new System.Text.StringBuilder();
        // & is spelled out before filtering because it is cmd's command separator and would
        // otherwise just vanish.
        foreach (var ch in (name ?? "").Replace("&", " and "))
        {
            if (char.IsLetterOrDigit(ch) || ch is '-' or '.' or '_') cleaned.Append(ch);
            else if (ch == ' ' || char.IsWhiteSpace(ch))
            {
                // Any run of whitespace collapses to one space and leading whitespace is dropped.
                if (cleaned.Length > 0 && cleaned[^1] != ' ') cleaned.Append(' ');
            }
        }
        var display = cleaned.ToString().Trim();
        // Trimmed again after cutting so a cut at a space leaves no trailing blank; an all-symbol
        // name falls back to "Profile".
        if (display.Length > MaxNameLength) display = display[..MaxNameLength].TrimEnd();
        return display.Length > 0 ? display : "Profile";
    }

    /// <summary>
    /// The cmd line run in a new console window, given the name only — the home is set separately.
    /// The bundled Codex CLI comes from an environment variable rather than a spelled path, so a
    /// profile name can never change what runs.
    /// </summary>
    public static string CmdArguments(string profileName)
    {
        var name = SafeName(profileName);
        // Only the cleaned name is spliced in; the CLI path expands from the variable at run time,
        // quoted so spaces in the install folder still work.
        return $"/k title Codex - {name} & echo Codex profile: {name} & set CODEX_HOME & echo. & \"%{CliVariable}%\"";
    }
}
