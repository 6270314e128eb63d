using System.IO;

namespace SessionsPro.Core;

/// <summary>A locally installed ChatGPT desktop app, picked from the Windows registry's
/// Uninstall entries.</summary>
public sealed class ChatGPTInstall
{
    public string InstallLocation { get; }
    public string Version { get; }
    /// <summary>The ChatGPT (Codex Windows) app that adopts an isolated CODEX_HOME.</summary>
    public string ExePath => Path.Combine(InstallLocation, "app", "ChatGPT.exe");
    /// <summary>The bundled Codex CLI.</summary>
    public string CodexCliPath => Path.Combine(InstallLocation, "app", "resources", "codex.exe");
    public string DefaultDataDirectory { get; }
    public string DefaultCodexHome { get; }

    private ChatGPTInstall(string installLocation, string version, string appData, string userProfile)
    {
        InstallLocation = installLocation;
        Version = version;
        // Derived from the user's roaming profile, not the install, so every install shares one
        // default source.
        DefaultDataDirectory = Path.Combine(appData, "Codex", "web", "Codex");
        DefaultCodexHome = Path.Combine(userProfile, ".codex");
    }

    public const string PackageName = "OpenAI.Codex";

    /// <summary>Picks among Uninstall entries: the newest version whose executable is present.</summary>
    public static ChatGPTInstall? Choose(IEnumerable<(string Name, string Version, string Location)> packages,
        string? appData = null, string? userProfile = null)
    {
        appData ??= Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        userProfile ??= Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Entries with an unparsable version sort as 0.0, below any real version, but remain
        // candidates.
        var best = packages
            .Where(p => string.Equals(p.Name, PackageName, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(p.Location))
            .Where(p => File.Exists(Path.Combine(p.Location, "app", "ChatGPT.exe")))
            .OrderByDescending(p => System.Version.TryParse(p.Version, out var v) ? v : new System.Version(0, 0))
            .FirstOrDefault();
        // With no match FirstOrDefault yields a default tuple whose Location is null, which
        // signals "not installed".
        return best.Location == null ? null : new ChatGPTInstall(best.Location, best.Version, appData, userProfile);
    }

    /// <summary>The environment a launch uses: isolated home, per-profile Electron userdata, no sparkle.</summary>
    public static IReadOnlyList<(string Key, string Value)> LaunchEnvironment(Profile profile) => new[]
    {
        ("CODEX_HOME", profile.CodexHome),
        // Keeps each profile its own window identity (no single-instance hand-off).
        ("CODEX_ELECTRON_USER_DATA_PATH", profile.DataDirectory),
        // Contained updates: the updater cannot target a profile's app copy.
        ("CODEX_SPARKLE_ENABLED", "false"),
    };
}
