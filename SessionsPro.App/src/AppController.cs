using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using SessionsPro.Core;

namespace SessionsPro.App;

/// <summary>
/// The app's own services: one place the windows reach for the store and where a
/// profile's account lives, so none of them repeats that path logic.
/// </summary>
sealed class AppServices
{
    public string StateDirectory { get; }
    public string ProfilesRoot { get; }

    public ProfileStore Store { get; }
    public LicenseState License { get; }
    public LicenseClient LicenseClient { get; } = new();

    public string DeviceId { get; }
    /// <summary>
    /// Three parts, for example 1.4.2; 1.0.0 when the assembly has no version.
    /// </summary>
    public string AppVersion { get; } = typeof(AppServices).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    public AppServices()
    {
        StateDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SessionsPro");
        ProfilesRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "ClaudeProfiles");
        Directory.CreateDirectory(StateDirectory);

        Store = new ProfileStore(Path.Combine(StateDirectory, "profiles.json"));
        License = new LicenseState(StateDirectory);
        // Computed once per run from the machine ID, so the licence sees the same device across
        // restarts.
        DeviceId = LicenseVerifier.DeviceId(MachineGuid());
    }

    /// <summary>
    /// Looked up again on every read, so an install or removal while running is seen.
    /// </summary>
    public ClaudeInstall Claude => ClaudeInstall.Find();

    /// <summary>Which ledger file holds this profile's sessions. The path logic lives here, not in each window that needs it.</summary>
    public string LedgerFile(Profile p) =>
        Path.Combine(StateDirectory, "ledgers", p.Id.ToString("N") + ".json");

    /// <summary>A folder under ClaudeProfiles for a new profile, made unique if it already exists.</summary>
    public string ProfileFolder(string name)
    {
        var folderName = Profile.SafeFolderName(name);
        var path = Path.Combine(ProfilesRoot, folderName);
        // Suffixes start at 2: "Work", then "Work 2", "Work 3", until a name is free.
        for (var n = 2; Directory.Exists(path); n++)
            path = Path.Combine(ProfilesRoot, $"{folderName} {n}");
        return path;
    }

    /// <summary>The folder holding a profile's signed-in account, given the profile folder it lives in.</summary>
    public static string ClaudeDataFolder(string profileFolder) =>
        Path.Combine(profileFolder, "Claude");

    /// <summary>
    /// Where a profile's Claude Code account lives. Keyed off the Claude data folder, so it stays
    /// inside the profile folder and is removed when the profile is.
    /// </summary>
    public static string ClaudeCodeFolder(Profile p) =>
        Path.Combine(Path.GetDirectoryName(p.DataDirectory)!, "ClaudeCode");

    /// <summary>
    /// A stable ID for this computer: the machine's own ID, which stays the same across reboots and
    /// updates, or the computer's name when it cannot be read.
    /// </summary>
    private static string MachineGuid()
    {
        // The 64-bit view is read so a 32-bit process gets the same key as a 64-bit one.
        using var key = Microsoft.Win32.RegistryKey.OpenBaseKey(
            Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
            .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return key?.GetValue("MachineGuid") as string ?? Environment.MachineName;
    }
}

/// <summary>
/// Ties the core pieces to the UI: owns the router, the titler, and the windows, and hands
/// the windows something to do when something on screen is clicked.
/// </summary>
sealed class AppController : IDisposable
{
    private TrayIcon? _tray;
    private MainWindow? _main;
    private PaywallWindow? _paywall;

    // Warning is about the regular Claude being open.
    private bool _warningShowing;
    private readonly RegularClaudeWarning _regularClaudeWarning = new();
    /// <summary>
    /// Enabled only while the router reports the regular Claude running.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _signInWatch = new()
    {
        Interval = TimeSpan.FromSeconds(3),
    };
    public AppServices Services { get; } = new();
    public ProfileLauncher Launcher { get; }
    public SignInRouter Router { get; }
    public WindowTitler Titler { get; }
    public LicenseController License { get; }
    public UpdateController Updates { get; }
    public UsageController Usage { get; }

    public Profile? ForegroundProfile => Titler.Foreground;
    public bool MainWindowOpen => _main?.IsVisible == true;

    public event Action? ProfilesChanged;

    public AppController()
    {
        Launcher = new ProfileLauncher(Services);
        Router = new SignInRouter(Services);
        Titler = new WindowTitler(Services);
        License = new LicenseController(Services);
        Updates = new UpdateController(this, Services);
        Usage = new UsageController(this);
    }

    public void Start(string[] args)
    {
        // Arguments that contain key= are left out so a licence key in an activation link is not
        // written to the log.
        Log.Write($"start {Services.AppVersion} args=[{string.Join(" ", args.Where(a => !a.Contains("key=", StringComparison.OrdinalIgnoreCase)))}]");
        _tray = new TrayIcon(this);

        Router.LinkReceived += (link, target) => DeliverLink(link, target);
        Router.PlainLaunch += OpenPrimary;
        Router.LinkNeedsChoice += AskWhichProfile;
        Router.StateChanged += _ => ProfilesChanged?.Invoke();
        // A second handler on the same event: ordered after the change notification, it resets the
        // warning state and switches the sign-in watch.
        Router.StateChanged += s =>
        {
            if (s == SignInRouter.State.Active)
                _regularClaudeWarning.RouterActive();

            // While the regular Claude is running, the sign-ins that profiles have started are
            // watched for.
            _signInWatch.IsEnabled = s == SignInRouter.State.RegularClaudeRunning;
        };
        _signInWatch.Tick += (_, _) => WatchSignIns();
        Titler.ForegroundProfileChanged += p => _tray?.ShowActive(p);
        License.PaywallNeeded += () => { Log.Write("preview over: paywall"); ShowPaywall(); };
        // No licence after the countdown: close what is running, and quit unless usage keeps
        // the app running.
        License.CloseEverything += async () =>
        {
            Log.Write("no license after countdown: closing profiles");
            try { await QuitAllProfilesAsync(); }
            catch (Exception ex) { Log.Write("closing profiles: " + ex.Message); }
            // With usage enabled, profiles are closed but the tray app stays up.
            if (Usage.Enabled) return; // usage on means the app stays running
            Quit();
        };
        // The preview ended before this run: close any profile that is already running, but
        // stay in the tray ready for a purchase.
        License.CloseProfiles += async () =>
        {
            Log.Write("preview over before this run: closing any running profile");
            try { await QuitAllProfilesAsync(); }
            catch (Exception ex) { Log.Write("closing profiles: " + ex.Message); }
        };
        // Read when the licence decides whether the app may keep running after the preview.
        License.KeepsRunningAfterPreview = () => Usage.Enabled;
        Usage.Changed += () => _tray?.RefreshUsage();

        // Every handler above is attached before the services start, so no early event is missed.
        Router.Start();
        Titler.Start();
        License.Start();
        PreviewWatcher.Start(Services);
        StartupRegistration.EnsureEnabled(Services);
        Updates.Start();
        Usage.Start();

        // Last, so the arguments of the first launch see the router, licence and windows ready.
        HandleArguments(args, fromSecondLaunch: false);
    }

    /// <summary>
    /// An activation link is handled; a first start by Windows at sign-in stays in the tray;
    /// anything else brings the main window forward.
    /// </summary>
    public void HandleArguments(string[] args, bool fromSecondLaunch)
    {
        // A link wins over every other argument, including --background.
        var link = args.FirstOrDefault(a => a.StartsWith("claudesessionspro:", StringComparison.OrdinalIgnoreCase));
        if (link != null)
        {
            _ = HandleActivationLinkAsync(link);
        }
        else if (args.Contains("--background") && !fromSecondLaunch)
        {
            // Windows started us at sign-in: tray only, no window.
            return;
        }
        else
        {
            ShowMainWindow();
        }
    }

    /// <summary>
    /// Opens a profile the way every launch point does: through the license check, so an
    /// expired or unlicensed computer gets the purchase window instead.
    /// </summary>
    public void OpenProfile(Profile profile, string? link = null)
    {
        // Every open path goes through here, so a missing licence shows the purchase window
        // instead of starting the profile.
        if (!License.CanOpenProfiles) { ShowPaywall(); return; }

        try
        {
            Launcher.Open(profile, link);
            PreviewWatcher.Start(Services);
            // Its window title is applied once the ledger exists, a few seconds in.
            Task.Delay(TimeSpan.FromSeconds(4)).ContinueWith(_ =>
                Application.Current.Dispatcher.Invoke(Titler.RetitleAll));

            // Opening a profile while the regular Claude is running is fine, but a start that signs
            // in is easy to misread: the account lands in the regular copy, not the profile. The
            // warning says which, by whether the profile's account is already there.
            var signedIn = ProfileSignIn.IsSignedInNow(profile.DataDirectory);
            // Passes whether the router is free of the regular Claude and whether the profile is
            // signed in; returns true when a warning is due.
            var warned = _regularClaudeWarning.OnOpen(
                Router.Current != SignInRouter.State.RegularClaudeRunning, signedIn);
            if (warned)
                WarnRegularClaudeOpen(profile, signedIn ? Warning.Links : Warning.NeedsSignIn);
        }
        catch (Exception ex)
        {
            Log.Write("open failed: " + ex.Message);
            MessageBox.Show(ex.Message, "Sessions Pro for Claude", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        ProfilesChanged?.Invoke();
    }

    /// <summary>
    /// Watches for a profile that opened but has to be signed in, while the regular Claude is
    /// running, and warns about the first new one found.
    /// </summary>
    private void WatchSignIns()
    {
        // Checked again because a tick already queued can run after the timer is switched off.
        if (Router.Current != SignInRouter.State.RegularClaudeRunning) return;
        List<SignIn.Waiting> warn;
        try
        {
            var pending = SignIn.ProfilesAwaitingSignIn(Services.Store.Load(), DateTime.Now)
                .Where(w => !SignIn.SignedInSince(w.Profile.DataDirectory, w.StartedAt));
            // Routed ones are quiet; they are being handed straight to that profile.
            warn = _regularClaudeWarning.NewSignInStarts(routerActive: false, pending);
        }
        catch (Exception ex) { Log.Write("sign-in watch: " + ex.Message); return; }
        if (warn.Count > 0)
            WarnRegularClaudeOpen(warn[0].Profile, Warning.SigningIn);
    }

    /// <summary>
    /// Asks whether to quit the regular Claude, and does nothing if the answer is no. While it is
    /// open a sign-in or a Claude link goes to it instead, so there is no working that way until
    /// it is closed.
    /// </summary>
    private void WarnRegularClaudeOpen(Profile profile, Warning kind)
    {
        // One warning at a time; a second request while one is showing is dropped, not queued.
        if (_warningShowing) return;
        _warningShowing = true;
        Log.Write($"warn: regular Claude open ({profile.DisplayName}, {kind})");

        // Shown from the dispatcher rather than inside the call.
        Application.Current.Dispatcher.BeginInvoke(new Func<Task>(async () =>
        {
            try
            {
                var message = kind switch
                {
                    Warning.NeedsSignIn =>
                        $"The regular Claude is open, so signing in to {profile.DisplayName} would sign in " +
                        "the regular Claude instead.\n\n" +
                        "Quit the regular Claude now, then sign in. Your other accounts keep working.",
                    Warning.SigningIn =>
                        $"The regular Claude is open, so signing in to {profile.DisplayName} would sign in " +
                        "the regular Claude instead.\n\n" +
                        "Quit the regular Claude now, then finish signing in. If you already finished, " +
                        "sign in again after it quits. Your other accounts keep working.",
                    _ =>
                        "While the regular Claude is open, Google sign-ins and Claude links go to it " +
                        "instead of your accounts.\n\n" +
                        "Quit the regular Claude now? Your accounts keep working.",
                };

                // A borderless, invisible owner that stays on top and out of the taskbar.
                var owner = new Window
                {
                    Width = 1, Height = 1,
                    WindowStyle = WindowStyle.None, AllowsTransparency = true, Opacity = 0,
                    ShowInTaskbar = false, Topmost = true,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                };
                MessageBoxResult choice;
                try
                {
                    owner.Show();
                    owner.Activate();
                    choice = MessageBox.Show(
                        owner, message, "Quit the regular Claude?",
                        MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.Yes);
                }
                finally
                {
                    owner.Close();
                }
                if (choice == MessageBoxResult.Yes)
                    await QuitRegularClaudeAsync();
            }
            catch (Exception ex)
            {
                Log.Write("regular Claude warning: " + ex.Message);
            }
            finally
            {
                // Cleared in finally so a failed quit or dialog never blocks later warnings.
                _warningShowing = false;
            }
        }));
    }

    /// <summary>
    /// Closes the regular Claude, and none of the profiles: its data folder is the default one,
    /// which the profiles' own folders never are.
    /// </summary>
    public async Task QuitRegularClaudeAsync()
    {
        if (Services.Claude is not { } claude) return;
        Log.Write("quit regular Claude");
        // A temporary profile pointing at the default data folder makes QuitAsync match only the
        // regular Claude's windows.
        await ClaudeWindows.QuitAsync(new Profile
        {
            Name = "Regular Claude",
            DataDirectory = claude.DefaultDataPathAsSeenByClaude,
        });
        ProfilesChanged?.Invoke();
    }

    public void OpenAll()
    {
        // Each profile passes the licence check on its own, so an unlicensed computer shows the
        // purchase window once per profile.
        foreach (var p in Services.Store.Load())
            OpenProfile(p);
    }

    public void OpenPrimary()
    {
        var primary = Services.Store.Load().FirstOrDefault(p => p.IsPrimary);
        if (primary != null)
        {
            OpenProfile(primary);
            return;
        }
        // No profiles yet (or none marked Primary): the tray icon brings the main window forward
        // so the first profile can be created.
        ShowMainWindow();
    }

    private void DeliverLink(string link, Profile? target)
    {
        // If the profile resolution could not decide, fall back to Primary rather than dropping the link.
        target ??= Services.Store.Load().FirstOrDefault(p => p.IsPrimary);
        if (target == null)
        {
            ShowMainWindow();
            return;
        }
        OpenProfile(target, link);
    }

    private void AskWhichProfile(string link, IReadOnlyList<SignIn.Waiting> candidates)
    {
        var chooser = new ChooseProfileWindow(candidates);
        chooser.Chosen += chosen =>
        {
            // The router is told first, so the chosen waiting sign-in is settled before the link
            // opens the profile.
            Router.ChoiceMade(chosen);
            DeliverLink(link, chosen.Profile);
        };
        chooser.Show();
        chooser.Activate();
    }

    /// <summary>Closes every open profile.</summary>
    public async Task QuitAllProfilesAsync()
    {
        // All profiles are closed at once, not one after another.
        await Task.WhenAll(Services.Store.Load().Select(ClaudeWindows.QuitAsync));
        ProfilesChanged?.Invoke();
    }

    public void NotifyProfilesChanged()
    {
        Titler.RetitleAll();
        ProfilesChanged?.Invoke();
    }

    public void ShowMainWindow(bool newProfile = false)
    {
        if (_main == null)
        {
            _main = new MainWindow(this);
            // Closing drops the window so the next show builds a new one, and the meter is marked
            // closed.
            _main.Closed += (_, _) => { _main = null; Usage.Service.MeterOpen = false; };
        }

        // Open or brought forward, it is the screen the reading meter shows on.
        Usage.Service.MeterOpen = true;
        _main.Show();
        if (_main.WindowState == WindowState.Minimized)
            _main.WindowState = WindowState.Normal;
        _main.Activate();

        if (newProfile)
            _main.StartNewProfile();
    }

    public void ShowPaywall()
    {
        // Never shown once licensed.
        if (License.IsLicensed) return;
        if (_paywall == null)
        {
            _paywall = new PaywallWindow(this);
            _paywall.Closed += (_, _) => _paywall = null;
        }
        _paywall.Show();
        _paywall.Activate();
    }

    private async Task HandleActivationLinkAsync(string link)
    {
        try
        {
            switch (ActivationLink.Parse(link))
            {
                case ActivationLink.ComputersAdded:
                    // False: the licence is checked again, and the line below picks the window by
                    // whether it is now licensed.
                    License.RetryAfterDevicePack(unlockedNow: false);
                    // Licensed now: the app; otherwise the purchase window.
                    if (License.IsLicensed) ShowMainWindow();
                    else ShowPaywall();
                    break;
                case ActivationLink.Activate activate:
                    ShowMainWindow();
                    // The paywall follows only when activation failed and the computer is still
                    // unlicensed.
                    if (!await License.ActivateAsync(activate.Key) && !License.IsLicensed)
                        ShowPaywall();
                    break;
                default:
                    Log.Write("activation link not understood; showing the app");
                    ShowMainWindow();
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Write("activation link failed: " + ex.Message);
        }
    }

    public void Notify(string title, string text, Uri? url = null) => _tray?.Notify(title, text, url);

    /// <summary>
    /// Quits the app from the tray, closing the running profiles first when the preview is over
    /// and no licence came.
    /// </summary>
    public async Task QuitFromTrayAsync()
    {
        // Quit while the preview is counting down to Close All means no purchase came. Closing
        // the still-running profiles now keeps the choice from depending on catching the short
        // wait.
        if (License.PreviewOver && !License.IsLicensed)
        {
            Log.Write("quit during the preview's close countdown: closing profiles");
            try { await QuitAllProfilesAsync(); }
            catch (Exception ex) { Log.Write("closing profiles: " + ex.Message); }
        }
        Quit();
    }

    public void Quit()
    {
        Log.Write("quit");
        Application.Current.Shutdown();
    }

    public void Dispose()
    {
        _signInWatch.Stop();
        Usage.Dispose();
        _tray?.Dispose();
        Router.Dispose();
        Titler.Dispose();
    }

    private enum Warning
    {
        Links = 0,
        NeedsSignIn = 1,
        SigningIn = 2,
    }
}
