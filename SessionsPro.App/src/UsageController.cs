using System.Text.Json;
using System.Windows.Threading;
using SessionsPro.Core;
using SessionsPro.Core.Usage;

namespace SessionsPro.App;

/// <summary>
/// The usage meter: polls each profile's Claude Code sign-in for the limits Claude shows, keeps the
/// last figures, locks all but one profile without a licence, and raises the low-limit alerts.
/// </summary>
sealed class UsageController : IDisposable
{
    private static readonly TimeSpan PruneEvery = TimeSpan.FromHours(1);

    private readonly AppController _app;
    private readonly ClaudeUsageProvider _provider = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(5) };
    private readonly CancellationTokenSource _stop = new();
    private readonly Dictionary<Guid, PollingState> _states = [];
    private readonly Dictionary<Guid, UsageSnapshot> _snapshots = [];
    private readonly UsageAlerts _alerts;
    private Settings _settings;
    private DateTimeOffset _nextPrune;

    /// <summary>The meter's settings and memory, in one small file in the state folder.</summary>
    private sealed record Settings(
        bool Enabled = true,
        bool ShowInTray = true,
        bool AlertsEnabled = true,
        string AlertLevels = "80,95",
        Guid? MeterProfile = null,
        List<string>? FiredKeys = null);

    /// <summary>The polling, as the main window drives it.</summary>
    public sealed class Poller(UsageController owner)
    {
        /// <summary>While the main window is open, polls come every <see cref="PollingState.OpenInterval"/>.</summary>
        public bool MeterOpen { get; set; }

        /// <summary>A manual poll of every unlocked profile.</summary>
        public void RefreshNow() => _ = owner.PollAsync(PollingState.Trigger.Manual);
    }

    /// <summary>Raised on the UI thread whenever something the meter shows has changed.</summary>
    public event Action? Changed;

    public Poller Service { get; }

    public UsageController(AppController app)
    {
        _app = app;
        Service = new Poller(this);
        _settings = Load();
        _alerts = new UsageAlerts(Levels(_settings.AlertLevels), _settings.FiredKeys);
    }

    private string SettingsFile => Path.Combine(_app.Services.StateDirectory, "usage.json");

    public bool Enabled
    {
        get => _settings.Enabled;
        set
        {
            if (value == Enabled) return;
            Change(_settings with { Enabled = value });
            if (value)
            {
                _timer.Start();
                Service.RefreshNow();
            }
            else
            {
                _timer.Stop();
            }
            Changed?.Invoke();
        }
    }

    public bool ShowInTray
    {
        get => _settings.ShowInTray;
        set
        {
            Change(_settings with { ShowInTray = value });
            Changed?.Invoke();
        }
    }

    public bool AlertsEnabled
    {
        get => _settings.AlertsEnabled;
        set => Change(_settings with { AlertsEnabled = value });
    }

    /// <summary>"80,95" or "90": the used percentages an alert fires at.</summary>
    public string AlertLevels
    {
        get => _settings.AlertLevels;
        set
        {
            _alerts.Thresholds = Levels(value);
            Change(_settings with { AlertLevels = value });
        }
    }

    public void Start()
    {
        _timer.Tick += (_, _) => Tick();
        if (!Enabled) return;
        _timer.Start();
        Tick();
    }

    public void Dispose()
    {
        _timer.Stop();
        _stop.Cancel();
    }

    /// <summary>
    /// The last figures for <paramref name="p"/>; a profile with no Claude Code sign-in reads as signed
    /// out, whatever figures were kept, without asking anyone; null until the first answer.
    /// </summary>
    public UsageSnapshot? Snapshot(Profile p) =>
        HasSignIn(p)
            ? _snapshots.GetValueOrDefault(p.Id)
            : new UsageSnapshot(p.Id, [], UsageStatus.SignedOut, default, Source: UsageSource.ClaudeCode);

    public string Line(Profile p) => UsageFormat.Line(Snapshot(p), IsLocked(p), DateTimeOffset.UtcNow) ?? "";

    /// <summary>Without a licence only one profile is metered: the one chosen, else the foreground one, else the oldest.</summary>
    public bool IsLocked(Profile p) => IsLocked(p, _app.Services.Store.Load());

    /// <summary>"Show here instead": meter this profile while there is no licence.</summary>
    public void ChooseMeterProfile(Guid id)
    {
        Change(_settings with { MeterProfile = id });
        _ = PollAsync(PollingState.Trigger.Manual, id);
        Changed?.Invoke();
    }

    /// <summary>The tray's usage line: the picked profile's name and figures, or null for nothing to show.</summary>
    public string? TrayText()
    {
        if (!Enabled || !ShowInTray) return null;
        var profiles = _app.Services.Store.Load();
        var signedIn = profiles.Where(HasSignIn).ToList();
        var running = profiles.Where(ClaudeWindows.IsRunning).Select(p => p.Id).ToList();
        var id = _app.License.IsLicensed
            ? MeterProfile.Tray(_app.ForegroundProfile?.Id, running, signedIn.Select(p => p.Id).ToList())
            : MeterOnlyId(profiles);
        return signedIn.FirstOrDefault(p => p.Id == id) is { } picked && Line(picked) is { Length: > 0 } line
            ? $"{picked.DisplayName}: {line}"
            : null;
    }

    private static bool HasSignIn(Profile p) =>
        File.Exists(Path.Combine(AppServices.ClaudeCodeFolder(p), ".credentials.json"));

    /// <summary>A profile without a sign-in isn't locked but signed out.</summary>
    private bool IsLocked(Profile p, List<Profile> profiles) =>
        !_app.License.IsLicensed && HasSignIn(p) && MeterOnlyId(profiles) != p.Id;

    /// <summary>The one profile metered without a licence.</summary>
    private Guid? MeterOnlyId(List<Profile> profiles) =>
        MeterProfile.MeterOnly(_settings.MeterProfile, _app.ForegroundProfile?.Id,
            profiles.Where(HasSignIn).Select(x => (x.Id, x.CreatedAt)).ToList());

    private void Tick()
    {
        var now = DateTimeOffset.UtcNow;
        if (now >= _nextPrune)
        {
            _nextPrune = now + PruneEvery;
            _alerts.Prune(now);
            Save();
        }
        _ = PollAsync(PollingState.Trigger.Scheduled);
    }

    /// <summary>Polls every unlocked profile with a sign-in (or just <paramref name="only"/>) whose turn it is.</summary>
    private async Task PollAsync(PollingState.Trigger trigger, Guid? only = null)
    {
        if (!Enabled) return;
        var profiles = _app.Services.Store.Load();
        ForgetDeleted(profiles);
        await Task.WhenAll(profiles
            .Where(p => (only is null || p.Id == only) && HasSignIn(p) && !IsLocked(p, profiles))
            .Select(p => FetchAsync(p, trigger, profiles)));
    }

    private async Task FetchAsync(Profile p, PollingState.Trigger trigger, List<Profile> profiles)
    {
        if (!_states.TryGetValue(p.Id, out var state)) _states[p.Id] = state = new PollingState();
        var started = DateTimeOffset.UtcNow;
        if (!state.IsDue(started, Service.MeterOpen, trigger)) return;
        state.Started(started);
        ProviderResult result;
        try
        {
            result = await _provider.FetchAsync(AppServices.ClaudeCodeFolder(p), started, _stop.Token);
        }
        catch (Exception ex)
        {
            Log.Write($"usage for {p.DisplayName}: {ex.Message}");
            result = new ProviderResult(UsageStatus.Unavailable("Can't read usage right now."));
        }
        var now = DateTimeOffset.UtcNow;
        state.Finished(now, allFailed: result.Status.Kind != UsageStatusKind.Ok, result.RetryAfter);
        if (_stop.IsCancellationRequested) return;

        // A failed fetch keeps the last figures, marked with the new status; their age still shows.
        var snapshot = result.Status.Kind == UsageStatusKind.Ok || !_snapshots.TryGetValue(p.Id, out var last)
            ? new UsageSnapshot(p.Id, result.Windows ?? [], result.Status, now, result.Plan, result.Email, UsageSource.ClaudeCode)
            : last with { Status = result.Status };
        _snapshots[p.Id] = snapshot;
        Alert(p, snapshot, profiles, now);
        Changed?.Invoke();
    }

    /// <summary>Notifies each alert the snapshot warrants, naming the other unlocked profile with the most session left.</summary>
    private void Alert(Profile p, UsageSnapshot snapshot, List<Profile> profiles, DateTimeOffset now)
    {
        var others = profiles
            .Where(o => o.Id != p.Id && !IsLocked(o, profiles))
            .Select(o => (o.DisplayName, Snapshot(o)?.Session))
            .Where(o => o.Session is not null)
            .Select(o => (Name: o.DisplayName, Remaining: 100 - o.Session!.UsedPercent))
            .ToList();
        (string Name, double Remaining)? best = others.Count == 0 ? null : others.MaxBy(o => o.Remaining);
        var alerts = _alerts.Check(snapshot, p.DisplayName, AlertsEnabled, best, now);
        foreach (var alert in alerts) _app.Notify(alert.Title, alert.Body);
        if (alerts.Count > 0) Save();
    }

    /// <summary>A deleted profile's figures, polling and alert keys go with it.</summary>
    private void ForgetDeleted(List<Profile> profiles)
    {
        var gone = _snapshots.Keys.Concat(_states.Keys)
            .Concat(_alerts.FiredKeys.Select(k => Guid.TryParse(k.Split('|')[0], out var id) ? id : (Guid?)null).OfType<Guid>())
            .Where(id => profiles.All(p => p.Id != id))
            .ToHashSet();
        if (gone.Count == 0) return;
        foreach (var id in gone)
        {
            _snapshots.Remove(id);
            _states.Remove(id);
            _alerts.Forget(id);
        }
        Save();
    }

    private static List<int> Levels(string levels) =>
        levels.Split(',').Select(l => int.TryParse(l, out var n) ? n : 0).Where(n => n > 0).ToList();

    private void Change(Settings settings)
    {
        _settings = settings;
        Save();
    }

    private Settings Load()
    {
        try
        {
            return File.Exists(SettingsFile)
                ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(SettingsFile)) ?? new Settings()
                : new Settings();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            Log.Write("usage settings: " + ex.Message);
            return new Settings();
        }
    }

    private void Save()
    {
        try
        {
            AtomicFile.WriteAllText(SettingsFile, JsonSerializer.Serialize(_settings with { FiredKeys = [.. _alerts.FiredKeys] }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Write("usage settings: " + ex.Message);
        }
    }
}
