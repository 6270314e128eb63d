using Microsoft.Win32;
using SessionsPro.Core;
using Windows.ApplicationModel;

namespace SessionsPro.App;

/// <summary>
/// Starting at Windows sign-in, through the package's own startup task (Package.appxmanifest), and
/// whether the regular Claude is set to start then too.
/// </summary>
static class StartupRegistration
{
    /// <summary>The TaskId of the StartupTask in Package.appxmanifest.</summary>
    private const string TaskId = "SessionsProStartup";

    private const string ChoiceFile = "start-at-sign-in";

    /// <summary>
    /// True when Windows will start the app at sign-in, false when it is off, null when the person
    /// can't change it here (turned off by policy, or a loose build with no package identity).
    /// </summary>
    public static async Task<bool?> IsEnabledAsync()
    {
        try
        {
            return (await StartupTask.GetAsync(TaskId)).State switch
            {
                StartupTaskState.Enabled => true,
                StartupTaskState.Disabled or StartupTaskState.DisabledByUser => false,
                _ => null,
            };
        }
        catch (Exception ex)
        {
            Log.Write("startup task: " + ex.Message);
            return null;
        }
    }

    /// <summary>Asks Windows to turn the startup task on or off; true when it is in the asked state after.</summary>
    public static async Task<bool> SetEnabledAsync(bool on)
    {
        try
        {
            var task = await StartupTask.GetAsync(TaskId);
            if (!on)
            {
                task.Disable();
                return true;
            }
            return await task.RequestEnableAsync() is StartupTaskState.Enabled or StartupTaskState.EnabledByPolicy;
        }
        catch (Exception ex)
        {
            Log.Write("startup task: " + ex.Message);
            return false;
        }
    }

    /// <summary>Records the person's own choice, which <see cref="EnsureEnabled"/> then respects.</summary>
    public static void RememberChoice(AppServices services, bool on)
    {
        try { AtomicFile.WriteAllText(Path.Combine(services.StateDirectory, ChoiceFile), on ? "on" : "off"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log.Write("startup choice: " + ex.Message); }
    }

    /// <summary>At start: turns starting at sign-in on, the first run included, unless the person turned it off.</summary>
    public static void EnsureEnabled(AppServices services)
    {
        try
        {
            var file = Path.Combine(services.StateDirectory, ChoiceFile);
            if (File.Exists(file) && File.ReadAllText(file).Trim() == "off") return;
            _ = SetEnabledAsync(true);
        }
        catch (Exception ex)
        {
            Log.Write("startup: " + ex.Message);
        }
    }

    /// <summary>
    /// Whether Windows will start the regular Claude at sign-in. Windows keeps a packaged app's
    /// startup tasks under its package family name (the name of Claude's package folder), one key a
    /// task, its State a <see cref="StartupTaskState"/>.
    /// </summary>
    public static bool ClaudeStartsWithWindows(ClaudeInstall claude)
    {
        try
        {
            using var tasks = Registry.CurrentUser.OpenSubKey(
                @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\SystemAppData\"
                + Path.GetFileName(claude.PackageFolder));
            if (tasks is null) return false;
            foreach (var name in tasks.GetSubKeyNames())
            {
                using var task = tasks.OpenSubKey(name);
                if (task?.GetValue("State") is int state
                    && (StartupTaskState)state is StartupTaskState.Enabled or StartupTaskState.EnabledByPolicy) return true;
            }
            return false;
        }
        catch (Exception ex)
        {
            Log.Write("Claude's startup task: " + ex.Message);
            return false;
        }
    }
}
