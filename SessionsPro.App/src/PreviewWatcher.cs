using System.Diagnostics;
using SessionsPro.Core;

namespace SessionsPro.App;

/// <summary>
/// Keeps the preview in force when the tray app isn't running: a second copy of the app, started
/// with --watch-preview, that starts the preview once a running profile is signed in and closes the
/// running profiles when the preview's close countdown has run out.
/// </summary>
static class PreviewWatcher
{
    public const string Argument = "--watch-preview";

    /// <summary>Held by the running watcher, so a second one isn't started.</summary>
    private const string MutexName = @"Local\SessionsProForClaude.PreviewWatcher";

    private static readonly TimeSpan CheckEvery = TimeSpan.FromSeconds(5);
    /// <summary>A profile just opened shows its window only a few seconds after its start, so nothing running means nothing to watch only after this.</summary>
    private static readonly TimeSpan StartGrace = TimeSpan.FromMinutes(1);

    /// <summary>Starts the watcher unless this PC is licensed or one is already running.</summary>
    public static void Start(AppServices services)
    {
        try
        {
            if (services.License.Access(services.DeviceId) is Access.Licensed) return;
            if (Mutex.TryOpenExisting(MutexName, out var running))
            {
                running.Dispose();
                return;
            }
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!, Argument) { UseShellExecute = false })?.Dispose();
        }
        catch (Exception ex)
        {
            Log.Write("preview watcher: " + ex.Message);
        }
    }

    /// <summary>The watcher itself (App.OnStartup runs it in its own process); ends when there is nothing left to watch.</summary>
    public static async Task RunAsync()
    {
        using var mutex = new Mutex(true, MutexName, out var first);
        if (!first) return;
        Log.Write("preview watcher: started");
        var started = DateTime.UtcNow;
        while (true)
        {
            // Fresh every time, so what the tray app writes meanwhile is seen.
            var services = new AppServices();
            var running = services.Store.Load().Where(ClaudeWindows.IsRunning).ToList();
            switch (services.License.Access(services.DeviceId))
            {
                case Access.Licensed:
                    return;
                case Access.NotStarted when running.Count == 0 && DateTime.UtcNow - started > StartGrace:
                    return;
                case Access.NotStarted:
                    LicenseController.StartPreviewOnceSignedIn(services, running);
                    break;
                case Access.Expired when services.License.CloseCountdownRemaining() <= TimeSpan.Zero:
                    Log.Write($"preview watcher: preview over, closing {running.Count} profile(s)");
                    await Task.WhenAll(running.Select(ClaudeWindows.QuitAsync));
                    return;
            }
            await Task.Delay(CheckEvery);
        }
    }
}
