using System.Diagnostics;
using SessionsPro.Core;

namespace SessionsPro.App;

/// <summary>
/// Starts a profile's own Claude, and Claude Code with the profile's own sign-in: the process
/// starts that the Core leaves to the UI.
/// </summary>
sealed class ProfileLauncher(AppServices services)
{
    /// <summary>
    /// Starts the installed Claude on the profile's data folder, with <paramref name="link"/> (a
    /// sign-in callback or claude:// link meant for this profile) when there is one. A running
    /// profile's Claude takes that start as a hand-off to its own window; a running profile with no
    /// link is just brought forward. Throws with words a person can act on when Claude isn't installed.
    /// </summary>
    public void Open(Profile profile, string? link)
    {
        if (link is null && ClaudeWindows.BringToFront(profile)) return;

        var claude = services.Claude
            ?? throw new InvalidOperationException("Claude for Windows isn’t installed. Install it from claude.com/download, then open the profile again.");
        Directory.CreateDirectory(profile.DataDirectory);
        // Chromium titles its message window with the --user-data-dir it was given, which is how
        // ClaudeWindows finds this profile's Claude again.
        var start = new ProcessStartInfo(claude.AliasPath) { UseShellExecute = false };
        start.ArgumentList.Add("--user-data-dir=" + profile.DataDirectory);
        if (link is not null) start.ArgumentList.Add(link);
        Log.Write($"{profile.DisplayName}: starting Claude" + (link is null ? "" : " with a link"));
        Process.Start(start)?.Dispose();
    }

    /// <summary>
    /// A new console window running Claude Code with CLAUDE_CONFIG_DIR set to the profile's own
    /// Claude Code folder, so it signs in and works as that profile.
    /// </summary>
    public void OpenClaudeCode(Profile profile)
    {
        var folder = AppServices.ClaudeCodeFolder(profile);
        Directory.CreateDirectory(folder);
        // From a windowed process, a console program gets a console window of its own.
        var start = new ProcessStartInfo("cmd.exe", ClaudeCodeTerminal.CmdArguments(profile.DisplayName))
        {
            UseShellExecute = false,
            WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        };
        start.Environment["CLAUDE_CONFIG_DIR"] = folder;
        Process.Start(start)?.Dispose();
    }
}
