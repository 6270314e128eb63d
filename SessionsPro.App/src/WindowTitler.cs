using System.Windows.Threading;
using SessionsPro.Core;

namespace SessionsPro.App;

/// <summary>
/// Names each running profile's Claude windows after the profile, so the taskbar and Alt+Tab tell
/// them apart, and follows which profile owns the foreground window.
/// </summary>
sealed class WindowTitler(AppServices services) : IDisposable
{
    // Claude sets its own title as it navigates; each tick puts the profile's name back.
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };

    /// <summary>The profile whose Claude was last in the foreground, while it still runs.</summary>
    public Profile? Foreground { get; private set; }

    public event Action<Profile?>? ForegroundProfileChanged;

    public void Start()
    {
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
        RetitleAll();
    }

    public void RetitleAll() => Retitle(ClaudeWindows.RunningByProcess(services.Store.Load()));

    public void Dispose() => _timer.Stop();

    private void Tick()
    {
        try
        {
            var running = ClaudeWindows.RunningByProcess(services.Store.Load());
            Retitle(running);
            TrackForeground(running);
        }
        catch (Exception ex)
        {
            Log.Write("window titles: " + ex.Message);
        }
    }

    private static void Retitle(Dictionary<uint, Profile> running)
    {
        foreach (var (pid, profile) in running)
        {
            var title = $"{profile.DisplayName} — Claude";
            foreach (var hwnd in ClaudeWindows.TopLevelWindows(pid))
                if (Native.WindowText(hwnd) != title)
                    _ = Native.SetWindowText(hwnd, title);
        }
    }

    /// <summary>
    /// The profile that owns the foreground window; another program in front keeps the last such
    /// profile while it runs, so the tray doesn't flicker back to neutral.
    /// </summary>
    private void TrackForeground(Dictionary<uint, Profile> running)
    {
        var owner = Native.ProcessId(Native.GetForegroundWindow());
        var current = running.TryGetValue(owner, out var front) ? front
            : running.Values.FirstOrDefault(p => p.Id == Foreground?.Id);
        var changed = current?.Id != Foreground?.Id;
        // The fresh record even without a change, so a rename shows in what reads Foreground.
        Foreground = current;
        if (changed) ForegroundProfileChanged?.Invoke(current);
    }
}
