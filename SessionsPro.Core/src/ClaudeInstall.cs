namespace SessionsPro.Core;

/// <summary>
/// Where the installed Claude app keeps its files — an MSIX install shows up as a package
/// folder <c>Claude_…</c> under %LOCALAPPDATA%\Packages, and that package virtualises the
/// app’s view of %APPDATA% into its own folder.
/// </summary>
public sealed class ClaudeInstall
{
    public const string AliasFileName = "claude-desktop.exe";

    /// <summary>The installed app package folder.</summary>
    public string PackageFolder { get; }

    /// <summary>The data folder the packaged app really uses (its virtualised %APPDATA%\Claude).</summary>
    public string DefaultDataDirectory => System.IO.Path.Combine(PackageFolder, "LocalCache", "Roaming", "Claude");

    /// <summary>Where Claude writes its own log — the sign-in detector reads this.</summary>
    public string DefaultLogFile { get; }

    /// <summary>The app execution alias in %LOCALAPPDATA%\Microsoft\WindowsApps.</summary>
    public string AliasPath { get; }

    /// <summary>The data folder as the app itself names it (%APPDATA%\Claude, before virtualisation).</summary>
    public string DefaultDataPathAsSeenByClaude { get; }

    private ClaudeInstall(string packageFolder, string aliasPath, string appData, string localAppData) {
        PackageFolder = packageFolder;
        AliasPath = aliasPath;
        DefaultDataPathAsSeenByClaude = System.IO.Path.Combine(appData, "Claude");
        DefaultLogFile = System.IO.Path.Combine(localAppData, "Claude", "logs", "main.log");
    }

    /// <summary>
    /// The installed Claude package + its execution alias, or null. Package folders that
    /// actually have a <c>LocalCache\Roaming\Claude</c> come first, so a machine with
    /// several leftover <c>Claude_…</c> folders gets the one that’s really in use.
    /// </summary>
    public static ClaudeInstall Find(string localAppData = null, string appData = null) {
        localAppData ??= System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
        appData ??= System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
        var alias = System.IO.Path.Combine(localAppData, "Microsoft", "WindowsApps", AliasFileName);
        var packages = System.IO.Path.Combine(localAppData, "Packages");
        if (!System.IO.Directory.Exists(packages)) return null;
        var candidates = System.IO.Directory.GetDirectories(packages, "Claude_*").OrderByDescending(
            d => System.IO.Directory.Exists(System.IO.Path.Combine(d, "LocalCache", "Roaming", "Claude"))).ToList();
        return candidates.Count == 0 || !System.IO.File.Exists(alias) ? null
            : new ClaudeInstall(candidates[0], alias, appData, localAppData);
    }

    /// <summary>Test seam: an instance built from explicit folders.</summary>
    public static ClaudeInstall ForTesting(string packageFolder, string aliasPath, string appData, string localAppData) {
        return new ClaudeInstall(packageFolder, aliasPath, appData, localAppData);
    }
}
