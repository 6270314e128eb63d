/*
 * Main window of a WPF app that keeps several separate profiles of the desktop Claude client, each
 * with its own data folder. It lists the profiles, shows details and usage limits for the selected
 * one, and creates, imports, renames, recolours, deletes and opens them; it also hosts license and
 * startup settings. Nearly every change ends in Refresh, which reloads the list from the store and
 * shows whichever of the welcome, detail, new-profile or settings panels the current mode and
 * profile count select. A two-second timer and the controller's change events also call Refresh.
 * Signature strings let these frequent refreshes skip rebuilding controls whose visible content is
 * unchanged, and _refreshing keeps handlers fired by Refresh's own control updates from acting.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using SessionsPro.Core;
using static SessionsPro.Core.Access;
using SessionsPro.Core.Usage;

namespace SessionsPro.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Source of every service the window uses. The constructor subscribes to its events and the
    /// Closed handler removes the same three subscriptions.
    /// </summary>
    private readonly AppController _app;
    /// <summary>
    /// Each tick calls Refresh. The timer starts on Loaded and stops on Closed, so it runs only
    /// while the window exists.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _refresh = new()
    {
        // Quit buttons follow from the outside, so confirm quickly — but not so often that
        // refreshing rows (logos included) reads as flicker.
        Interval = TimeSpan.FromSeconds(2.0),
    };

    /// <summary>
    /// Chooses the right-hand panel. Auto means the welcome panel when there are no profiles and
    /// the detail panel otherwise.
    /// </summary>
    private Mode _mode;
    /// <summary>
    /// Colour picked in the New form. StartNewProfile resets it to NextColor each time the form
    /// opens.
    /// </summary>
    private ProfileColor _newColor = ProfileColor.Indigo;
    /// <summary>
    /// Kept as an id rather than a Row because rows are rebuilt from freshly loaded profiles.
    /// Refresh falls back to the first profile when this is null or its profile no longer exists.
    /// </summary>
    private Guid? _selectedId;
    /// <summary>
    /// Set by SetBanner and run by BannerButton_Click, so the one banner button does whatever the
    /// current banner asks.
    /// </summary>
    private Action? _bannerAction;
    /// <summary>
    /// True only while Refresh runs. Setting ProfilesList.SelectedItem or PrimaryCheck.IsChecked
    /// inside Refresh raises their handlers, which check this flag and return.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Last row signature put into the list, last profile-and-colour key the detail swatches were
    /// built for, and last usage-box signature. A null value forces the next rebuild.
    /// </summary>
    private string? _listSignature;
    private string? _swatchesFor;
    private string? _usageSignature;

    internal MainWindow(AppController app)
    {
        _app = app;
        InitializeComponent();
        // The same handler serves profile and usage changes, because both only need a full redraw.
        _app.ProfilesChanged += Refresh;
        _app.License.Changed += RefreshLicense;
        _app.Usage.Changed += Refresh;
        _refresh.Tick += (_, _) => Refresh();
        // The first Refresh and the timer wait for Loaded, so the named controls from the XAML
        // exist before they are filled.
        Loaded += (_, _) =>
        {
            Refresh();
            RefreshLicense();
            _refresh.Start();
        };
        Closed += (_, _) =>
        {
            // Stopping the timer and unhooking these handlers means the closed window no longer
            // redraws when the controller raises events.
            _refresh.Stop();
            _app.ProfilesChanged -= Refresh;
            _app.License.Changed -= RefreshLicense;
            _app.Usage.Changed -= Refresh;
        };
    }

    /// <summary>
    /// How much of Claude's limits a profile has used, and whether that's urgent — the two
    /// windows Claude itself shows (current session and this week). Amber at 70%, red at 90%.
    /// </summary>
    private static Brush UsageBrush(double used)
    {
        // Thresholds are inclusive. Worked example: 90 gives red, 89.9 and 70 give amber, 69.9
        // gives blue.
        Color color = used >= 90 ? Color.FromRgb(0xDB, 0x3D, 0x3D) // red
            : used >= 70 ? Color.FromRgb(0xE0, 0x8A, 0x1A)         // amber
            : Color.FromRgb(0x2E, 0x7A, 0xEB);                     // blue
        // A new brush is made on every call, both for the list rows and for each progress bar.
        return new SolidColorBrush(color);
    }

    /// <summary>
    /// Store.Load runs on every access. Methods that edit therefore read the list once into a
    /// local, change that list and save it.
    /// </summary>
    private List<Profile> Profiles => _app.Services.Store.Load();

    /// <summary>
    /// Null when nothing is selected or when the selected id is missing from the freshly loaded
    /// list.
    /// </summary>
    private Profile? Selected => Profiles.FirstOrDefault(p => p.Id == _selectedId);

    /// <summary>Open the "New profile" form (from the tray menu or the app's main menu).</summary>
    public void StartNewProfile()
    {
        // Switching the mode alone shows nothing. The Refresh call below makes the New panel
        // visible.
        _mode = Mode.New;
        NewName.Text = SuggestName();
        _newColor = NextColor();
        // The pick callback stores the colour and rebuilds the swatches, so the black ring moves
        // to the clicked dot.
        BuildSwatches(NewSwatches, _newColor, c => { _newColor = c; StartNewProfileColors(); });
        // Only offer the move once. After that, a second profile has to start from scratch.
        var imported = ImportRecord.ImportedInto(Profiles);
        // ImportRecord.ShouldOffer decides from the profile list and from whether the regular data
        // folder has real content.
        NewStartChoice.Visibility = ImportRecord.ShouldOffer(NormalClaudeHasData(), Profiles)
            ? Visibility.Visible : Visibility.Collapsed;
        // Each time the form opens it defaults to an empty profile, even if import was chosen last
        // time.
        NewStartEmpty.IsChecked = true;
        NewImportedNote.Text = imported is null
            ? ""
            : $"Your current Claude is already in “{imported.DisplayName}”.";
        NewImportedNote.Visibility = imported is null ? Visibility.Collapsed : Visibility.Visible;
        NewStatus.Text = "";
        Refresh();
        // Focus and select-all come after Refresh shows the panel, so typing replaces the
        // suggested name straight away.
        NewName.Focus();
        NewName.SelectAll();
    }

    /// <summary>Has normal (unmanaged) Claude actually been used on this PC?</summary>
    private bool NormalClaudeHasData()
    {
        // Returns false when Claude is not installed, when its default data folder is missing, or
        // when the folder holds only entries whose names end in "lockfile". Example: a folder
        // containing just "lockfile" counts as unused.
        var claude = _app.Services.Claude;
        return claude is not null
               && Directory.Exists(claude.DefaultDataDirectory)
               && Directory.EnumerateFileSystemEntries(claude.DefaultDataDirectory)
                   .Any(f => !f.EndsWith("lockfile"));
    }

    /// <summary>
    /// Rebuilds the New form's swatches. Its callback calls this method again, so every later pick
    /// also redraws the ring.
    /// </summary>
    private void StartNewProfileColors() =>
        BuildSwatches(NewSwatches, _newColor, c => { _newColor = c; StartNewProfileColors(); });

    /// <summary>Redraw everything from the store. Cheap; called on every relevant event.</summary>
    private void Refresh()
    {
        // Guards against re-entry. Refresh can be triggered from inside itself through selection
        // and checkbox handlers.
        if (_refreshing) return;
        _refreshing = true;
        try
        {
            // Loaded once here, so every part of this redraw works from the same list.
            var profiles = Profiles;

            // The list: rebuild it only when something it shows has changed, so the logos don't
            // flicker and the selection survives.
            var rows = profiles.Select(p =>
            {
                // Each row reads running state, status text and usage snapshot at refresh time.
                // With no snapshot, both usage percentages fall back to 0.
                var running = ClaudeWindows.IsRunning(p);
                var status = ClaudeWindows.StatusText(p) + (p.IsPrimary ? " · Primary" : "");
                var snapshot = _app.Usage.Snapshot(p);
                double session = snapshot?.Session?.UsedPercent ?? 0;
                double week = snapshot?.Weekly?.UsedPercent ?? 0;
                // Badge at 60 pixels. The usage bars show only when the snapshot has at least one
                // window, and rows whose usage status is not Ok are drawn at 0.4 opacity.
                return new Row(p, ProfileIcons.BadgeImage(p, 60), p.DisplayName, status,
                    running ? Visibility.Visible : Visibility.Collapsed,
                    snapshot is { Windows.Count: > 0 } ? Visibility.Visible : Visibility.Collapsed,
                    session, week,
                    UsageBrush(session), UsageBrush(week),
                    snapshot is { Status.Kind: UsageStatusKind.Ok } ? 1.0 : 0.4,
                    _app.Usage.Line(p));
            }).ToList();
            // Built from id, name, colour, letter, subtitle, usage tip and opacity. The list gets
            // a new ItemsSource only when this string differs, so the existing items and their
            // selection stay in place otherwise.
            var signature = string.Join("|", rows.Select(
                r => $"{r.Profile.Id}:{r.Name}:{r.Profile.Color}:{r.Profile.Letter}:{r.Subtitle}:{r.UsageTip}:{r.UsageOpacity}"));
            if (signature != _listSignature)
            {
                _listSignature = signature;
                ProfilesList.ItemsSource = rows;
            }

            // Picks the first profile when there is no selection or the selected profile was
            // deleted. With an empty list the id stays null.
            if (_selectedId is null || profiles.All(p => p.Id != _selectedId))
                _selectedId = profiles.FirstOrDefault()?.Id;

            // Searches the rows the list actually holds. After a skipped rebuild these are rows
            // from an earlier refresh, so the new rows would not match any displayed item.
            var selected = ProfilesList.ItemsSource?.OfType<Row>().FirstOrDefault(r => r.Profile.Id == _selectedId);
            // Assigning only on a real difference avoids raising SelectionChanged on every timer
            // tick.
            if (!Equals(ProfilesList.SelectedItem, selected))
                ProfilesList.SelectedItem = selected;

            // Each mode shows exactly one panel. Auto shows welcome with zero profiles and detail
            // otherwise; New and Settings show their own panel.
            WelcomePanel.Visibility = _mode == Mode.Auto && profiles.Count == 0
                ? Visibility.Visible : Visibility.Collapsed;
            DetailPanel.Visibility = _mode == Mode.Auto && profiles.Count > 0
                ? Visibility.Visible : Visibility.Collapsed;
            NewPanel.Visibility = _mode == Mode.New ? Visibility.Visible : Visibility.Collapsed;
            SettingsPanel.Visibility = _mode == Mode.Settings ? Visibility.Visible : Visibility.Collapsed;
            // The settings checkboxes are synced from the usage controller only while the settings
            // panel is shown.
            if (_mode == Mode.Settings) RefreshUsageSettings();

            // Detail contents are filled only when that panel is visible, which also ensures a
            // selected profile exists.
            if (DetailPanel.Visibility == Visibility.Visible) ShowDetail();
            RefreshBanner();
        }
        finally
        {
            _refreshing = false;
        }
    }

    private void ShowDetail()
    {
        // Null when the selection vanished between reads; the panel then keeps whatever it last
        // showed.
        var profile = Selected;
        if (profile is null) return;

        var running = ClaudeWindows.IsRunning(profile);
        DetailBadge.Source = ProfileIcons.BadgeImage(profile, 112);
        DetailName.Text = profile.DisplayName;
        DetailStatus.Text = ClaudeWindows.StatusText(profile);
        // Shows "Switch to" only when this profile is running, has a window, and at least two
        // profiles are running. Example: one running profile with a window still shows "Open".
        OpenButton.Content = !running || !ClaudeWindows.HasWindow(profile)
                             || Profiles.Count(ClaudeWindows.IsRunning) <= 1
            ? "Open" : "Switch to";
        QuitProfileButton.Visibility = running ? Visibility.Visible : Visibility.Collapsed;

        // Leaves the rename box alone while it has keyboard focus, so a redraw does not wipe out
        // text the user is typing.
        if (!NameBox.IsKeyboardFocusWithin) NameBox.Text = profile.DisplayName;

        // Swatches are rebuilt only when the selected profile or its colour changes. A click goes
        // through Update, which saves the colour and notifies the app.
        var swatchesKey = $"{profile.Id}:{profile.Color}";
        if (_swatchesFor != swatchesKey)
        {
            _swatchesFor = swatchesKey;
            // The callback captures this profile's id, not the selection, so a click always
            // recolours the profile the swatches were built for.
            BuildSwatches(ColorSwatches, profile.Color,
                c => Update(profile.Id, p => p.Color = c));
        }

        PrimaryCheck.IsChecked = profile.IsPrimary;
        PrimaryCheck.IsEnabled = !profile.IsPrimary; // clicking it again must not be "unmake"

        DataPath.Text = profile.DataDirectory;
        ShowUsage(profile);
    }

    /// <summary>
    /// The usage / limits box. The drawing is owned here; what it shows and whether it is locked
    /// comes from <see cref="UsageController"/>.
    /// </summary>
    private void ShowUsage(Profile profile)
    {
        var controller = _app.Usage;
        // With usage turned off, the whole box is hidden and nothing else in it is updated.
        UsagePanel.Visibility = controller.Enabled ? Visibility.Visible : Visibility.Collapsed;
        if (!controller.Enabled) return;

        var now = DateTimeOffset.UtcNow;
        bool locked = controller.IsLocked(profile);
        var snapshot = controller.Snapshot(profile);

        // The countdown and "updated" text move on their own, so don't rebuild this every tick.
        var signature = $"{profile.Id}:{locked}:{snapshot?.FetchedAt}:{snapshot?.Status}:{now:yyyyMMddHHmm}";
        // The time part of the signature changes once a minute. Worked example: calls at 10:04:10
        // and 10:04:50 for the same snapshot produce the same key, so only the first rebuilds the
        // box.
        if (signature == _usageSignature) return;
        _usageSignature = signature;

        // The window blocks are removed and created again from the snapshot on each rebuild.
        UsageWindows.Children.Clear();
        UsageLocked.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
        UnlockButton.Content = $"Unlock all accounts: {Pricing.Display}";
        // Cleared here so the locked and no-snapshot early returns leave no footer from a previous
        // profile.
        UsageFooter.Text = "";

        if (locked)
        {
            UsageStatus.Text = "Usage for this account is part of the full version.";
            return;
        }
        if (snapshot is null)
        {
            UsageStatus.Text = "Checking usage…";
            return;
        }

        // Greyed once we know they're old (cached).
        bool stale = snapshot.Status.Kind != UsageStatusKind.Ok;
        // One block per usage window: a title with its percentage, a bar, and an optional reset
        // line.
        foreach (var window in snapshot.Windows)
        {
            var block = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            var label = new DockPanel();
            var percent = new TextBlock
            {
                Text = UsageFormat.Percent(window.UsedPercent) + " used",
                Opacity = stale ? 0.6 : 1,
            };
            // Percent is docked right and added before the title. The title is the DockPanel's
            // last child, so it takes the remaining width on the left.
            DockPanel.SetDock(percent, Dock.Right);
            label.Children.Add(percent);
            label.Children.Add(new TextBlock { Text = window.Title });
            block.Children.Add(label);

            // The bar (coloured by urgency) and what it resets on.
            block.Children.Add(new ProgressBar
            {
                Maximum = 100,
                Value = window.UsedPercent,
                Height = 6,
                Margin = new Thickness(0, 6, 0, 0),
                BorderThickness = new Thickness(0),
                Foreground = UsageBrush(window.UsedPercent),
                Background = new SolidColorBrush(Color.FromRgb(0xE6, 0xE6, 0xE6)),
                Opacity = stale ? 0.4 : 1,
            });

            // A known reset time gives a countdown. A session window with 0% and no reset time
            // gives the "starts" note. Any other window gets no third line.
            string? resets = window.ResetsAt is { } r
                ? "Resets in " + UsageFormat.Countdown(r, now)
                // "No usage yet" and "Not started" shouldn't sound the same; we don't know when
                // a session opens until she next uses Claude.
                : window.Kind == UsageWindowKind.Session && window.UsedPercent == 0
                    ? "Starts when you next use Claude"
                    : null;
            if (resets != null)
                block.Children.Add(new TextBlock { Text = resets, FontSize = 12, Margin = new Thickness(0, 4, 0, 0), Foreground = (Brush)FindResource("Muted") });
            UsageWindows.Children.Add(block);
        }

        // The wording over the numbers: only when they are stale or there are none.
        UsageStatus.Text = stale || snapshot.Windows.Count == 0 ? snapshot.Status.Message : "";

        if (snapshot.Windows.Count > 0)
        {
            // What this profile's Claude is signed in as, and when we last looked.
            var parts = new List<string>();
            // Footer pieces appear only when present: source name, account email, plan. The fetch
            // age is always appended last, and everything is joined with " · ".
            if (snapshot.Source is { } source)
                parts.Add("From this profile’s " + UsageSourceNames.DisplayName(source));
            if (snapshot.AccountEmail is { } email) parts.Add(email);
            if (snapshot.Plan is { } plan) parts.Add(plan);
            parts.Add(UsageFormat.Age(snapshot.FetchedAt, now));
            UsageFooter.Text = string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Asks the usage service for an immediate fetch. The redraw arrives later through the
    /// controller's Changed event.
    /// </summary>
    private void RefreshUsage_Click(object sender, RoutedEventArgs e) => _app.Usage.Service.RefreshNow();

    /// <summary>Show the usage meter for this profile instead of another one.</summary>
    private void ShowHereInstead_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no profile is selected.
        if (Selected is { } p) _app.Usage.ChooseMeterProfile(p.Id);
    }

    /// <summary>Open the paywall.</summary>
    private void Unlock_Click(object sender, RoutedEventArgs e) => _app.ShowPaywall();

    /// <summary>Sync the usage settings controls with the controller.</summary>
    private void RefreshUsageSettings()
    {
        var controller = _app.Usage;
        UsageEnabledCheck.IsChecked = controller.Enabled;
        UsageTrayCheck.IsChecked = controller.ShowInTray;
        UsageAlertsCheck.IsChecked = controller.AlertsEnabled;
        // Any level string other than exactly "90" checks the 80/95 option, so exactly one of the
        // two radio buttons is always checked.
        Alerts8095.IsChecked = controller.AlertLevels != "90";
        Alerts90.IsChecked = controller.AlertLevels == "90";

        // The alert levels only apply while usage and alerts are both on.
        bool alertsAvailable = controller.Enabled && controller.AlertsEnabled;
        // Tray and alert toggles depend on usage being on; the level choice also needs alerts on.
        UsageTrayCheck.IsEnabled = UsageAlertsCheck.IsEnabled = controller.Enabled;
        Alerts8095.IsEnabled = Alerts90.IsEnabled = alertsAvailable;
    }

    private void UsageSettings_Click(object sender, RoutedEventArgs e)
    {
        var controller = _app.Usage;
        // The clicked control, found by reference, decides which single setting changes.
        if (sender == UsageEnabledCheck) controller.Enabled = UsageEnabledCheck.IsChecked == true;
        else if (sender == UsageTrayCheck) controller.ShowInTray = UsageTrayCheck.IsChecked == true;
        else if (sender == UsageAlertsCheck) controller.AlertsEnabled = UsageAlertsCheck.IsChecked == true;
        else if (sender == Alerts90) controller.AlertLevels = "90";
        else if (sender == Alerts8095) controller.AlertLevels = "80,95";

        // Clearing the signature makes ShowUsage rebuild on the following Refresh, even though the
        // snapshot itself has not changed.
        _usageSignature = null;
        RefreshUsageSettings();
        Refresh();
    }


    /// <summary>The one line that explains what needs fixing up top, if anything.</summary>
    private void RefreshBanner()
    {
        // Checks run in a fixed priority order and the first match wins: not installed, store
        // notice, regular Claude running, Claude in Windows startup. When none applies, the banner
        // is hidden.
        var claude = _app.Services.Claude;
        if (claude is null)
        {
            SetBanner("Claude for Windows isn’t installed",
                      "Install Claude from claude.com/download, then come back here.",
                      "Get Claude", () => Process.Start(new ProcessStartInfo("https://claude.com/download") { UseShellExecute = true }));
            return;
        }

        // A broken profile list is the most serious thing this can say; the store's notice
        // tells whether it was restored.
        if (_app.Services.Store.Notice is { } notice)
        {
            // The notice text decides the title: any notice containing "restored" reads as a
            // recovery, anything else as a read failure.
            bool restored = notice.Contains("restored");
            SetBanner(restored ? "Your profile list was restored" : "Your profile list couldn’t be read",
                      notice,
                      "OK", () => { _app.Services.Store.DismissNotice(); RefreshBanner(); });
            return;
        }

        // The warning about the regular instance is only raised once at least one profile exists.
        if (_app.Router.Current == SignInRouter.State.RegularClaudeRunning && Profiles.Count > 0)
        {
            SetBanner("The regular Claude is open",
                      "Quit it so Google sign-ins and Claude links reach the right account. Your profiles keep working.",
                      "Quit regular Claude", QuitRegularClaude);
            return;
        }

        if (StartupRegistration.ClaudeStartsWithWindows(claude))
        {
            SetBanner($"Claude is set to start with Windows",
                      $"Turn Claude off in Startup apps. Sessions Pro starts instead and opens your primary profile.",
                      "Open Startup apps", () => Process.Start(new ProcessStartInfo("ms-settings:startupapps") { UseShellExecute = true }));
            return;
        }

        Banner.Visibility = Visibility.Collapsed;
    }

    private void SetBanner(string title, string text, string button, Action action)
    {
        BannerTitle.Text = title;
        BannerText.Text = text;
        BannerButton.Content = button;
        // Replaces any earlier action, so the button always matches the banner that is shown.
        _bannerAction = action;
        Banner.Visibility = Visibility.Visible;
    }

    private async void QuitRegularClaude()
    {
        // Does nothing when Claude is not installed or the user cancels the confirmation.
        if (_app.Services.Claude is not { } claude) return;
        if (MessageBox.Show(this,
                "Quit the regular Claude now? Anything it's in the middle of stops. Your chats are saved in your account.",
                "Quit regular Claude", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;
        await _app.QuitRegularClaudeAsync();
        // Redraws after the quit finishes, so running states and the banner catch up without
        // waiting for the timer.
        Refresh();
    }

    // ---- the sidebar's License tile ---------------------------------------------------
    // The tile carries the state; the settings panel carries what the customer *does*
    // (enter a key, buy, deactivate).

    private void RefreshLicense()
    {
        var license = _app.License;
        // Pattern match on the access state type. Each case sets the sidebar tile and the settings
        // status line together; the default case covers every other state.
        switch (license.Access)
        {
            case Licensed licensed:
                LicenseTitle.Text = "Licensed";
                // Uses the license's own key hint, and falls back to an ellipsis plus the hint
                // carried in the payload.
                LicenseDetail.Text = "Key " + (license.LicenseKeyHint ?? "…" + licensed.Payload.Hint);
                SettingsLicenseStatus.Text = $"Licensed (key {license.LicenseKeyHint ?? "…" + licensed.Payload.Hint}). Thank you!";
                break;
            case Evaluating eval:
                LicenseTitle.Text = "Preview";
                // Whole minutes can exceed 59. Worked example: 75 minutes 7 seconds remaining
                // shows "75:07".
                LicenseDetail.Text = $"{(int)eval.Remaining.TotalMinutes}:{eval.Remaining.Seconds:00} left · {Pricing.Display} one-time";
                SettingsLicenseStatus.Text = "Preview in progress.";
                break;
            case Expired:
                LicenseTitle.Text = "Preview ended";
                LicenseDetail.Text = "Buy a license to keep using it";
                SettingsLicenseStatus.Text = "Your preview has ended.";
                break;
            default: // NotStarted — the preview clock hasn't begun
                LicenseTitle.Text = "Free preview";
                LicenseDetail.Text = "1 hour, starts once you sign in";
                SettingsLicenseStatus.Text = "Not licensed yet. Your 1-hour preview starts once a profile is signed in to Claude.";
                break;
        }

        // Key entry and Buy are shown only while unlicensed, and Deactivate only once licensed.
        var isLicensed = license.IsLicensed;
        KeyEntry.Visibility = isLicensed ? Visibility.Collapsed : Visibility.Visible;
        BuyButton.Visibility = isLicensed ? Visibility.Collapsed : Visibility.Visible;
        DeactivateButton.Visibility = isLicensed ? Visibility.Visible : Visibility.Collapsed;
        // Disabled while the license service reports it is busy, so a second activation cannot
        // start during one in flight.
        ActivateButton.IsEnabled = !license.Busy;
        BuyButton.Content = license.WaitingForPayment ? "Reopen checkout" : $"Buy for {Pricing.Display}";
        // Message priority: waiting for payment first, then a pending device pack, then the
        // license's own message, else empty.
        LicenseMessage.Text = license.WaitingForPayment ? "Waiting for your payment… finish checkout in your browser."
            : license.DevicePackPending
                ? "Finish paying for the extra computers in your browser. This PC activates on its own when you come back."
                : license.Message ?? "";
    }

    /// <summary>Apply a change to one profile's record, save, and tell everyone.</summary>
    private void Update(Guid id, Action<Profile> change)
    {
        // Reads the list fresh and edits that copy. A profile deleted in the meantime makes this a
        // silent no-op.
        var profiles = Profiles;
        var profile = profiles.FirstOrDefault(p => p.Id == id);
        if (profile is null) return;
        change(profile);
        // Notifies only after a successful save. On failure SaveProfiles has already shown the
        // error.
        if (!SaveProfiles(profiles)) return;
        _app.NotifyProfilesChanged();
    }

    /// <summary>Save and tell the customer when we couldn't — the change went nowhere.</summary>
    private bool SaveProfiles(List<Profile> all)
    {
        // Only I/O and access errors are caught, logged and shown to the user. Any other exception
        // propagates to the caller.
        try
        {
            _app.Services.Store.Save(all);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Write("save profiles: " + ex.Message);
            MessageBox.Show(this,
                "Couldn’t save your profiles. " + ex.Message,
                "Sessions Pro for Claude", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    private void BuildSwatches(WrapPanel panel, ProfileColor selected, Action<ProfileColor> pick)
    {
        // One button per ProfileColor value, in enum order; the selected one gets a black ring.
        panel.Children.Clear();
        foreach (var color in Enum.GetValues<ProfileColor>())
        {
            // The colour's hex string from ProfileColors is parsed into a WPF Color for the fill.
            var fill = (Color)ColorConverter.ConvertFromString(ProfileColors.Hex(color));
            var dot = new Ellipse
            {
                Width = 26, Height = 26,
                Fill = new SolidColorBrush(fill),
                Stroke = color == selected ? Brushes.Black : null,
                StrokeThickness = 2,
            };
            var swatch = new Button
            {
                Content = dot,
                Margin = new Thickness(0, 0, 8, 6),
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = color.ToString(),
            };
            // A template holding only a ContentPresenter drops the normal button chrome, so just
            // the dot shows while clicks still work.
            swatch.Template = MinimalButtonTemplate();
            // A foreach variable is new on each iteration, so every button passes its own colour
            // to the callback.
            swatch.Click += (_, _) => pick(color);
            panel.Children.Add(swatch);
        }
    }

    private static ControlTemplate MinimalButtonTemplate()
    {
        var template = new ControlTemplate(typeof(Button));
        template.VisualTree = new FrameworkElementFactory(typeof(ContentPresenter));
        return template;
    }

    /// <summary>First of these names that isn't taken.</summary>
    private string SuggestName()
    {
        // The name comparison ignores case. Example: with "work" taken the suggestion is
        // "Personal"; with all four taken and four profiles it is "Profile 5".
        var taken = Profiles.Select(p => p.DisplayName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in new[] { "Work", "Personal", "Client", "Side Project" })
            if (!taken.Contains(candidate)) return candidate;
        return "Profile " + (Profiles.Count + 1);
    }

    /// <summary>The first colour that isn't already in use, so profiles are easy to tell apart.</summary>
    private ProfileColor NextColor()
    {
        // Walks a fixed preference order of ten colours and returns the first unused one. When all
        // ten are used it falls back to Indigo.
        var used = Profiles.Select(p => p.Color).ToHashSet();
        return new[] { ProfileColor.Indigo, ProfileColor.Teal, ProfileColor.Orange, ProfileColor.Pink,
            ProfileColor.Sky, ProfileColor.Lime, ProfileColor.Crimson, ProfileColor.Brown,
            ProfileColor.Clay, ProfileColor.Gold }
            .FirstOrDefault(c => !used.Contains(c), ProfileColor.Indigo);
    }

    // ---- event handlers ----------------------------------------------------------------

    private void ProfilesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignored while Refresh runs. A real click on a row returns the window to Auto mode,
        // leaving the New or Settings panel.
        if (_refreshing || ProfilesList.SelectedItem is not Row row) return;
        _selectedId = row.Profile.Id;
        _mode = Mode.Auto;
        Refresh();
    }

    private void AddButton_Click(object sender, RoutedEventArgs e) => StartNewProfile();

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        _mode = Mode.Settings;
        Refresh();
        // The startup checkbox is read asynchronously and not awaited, so the panel appears first
        // and the box updates when Windows answers.
        _ = RefreshStartupAsync();
    }

    private void CancelNewButton_Click(object sender, RoutedEventArgs e)
    {
        _mode = Mode.Auto;
        Refresh();
    }

    /// <summary>
    /// No-op until a banner has set an action.
    /// </summary>
    private void BannerButton_Click(object sender, RoutedEventArgs e) => _bannerAction?.Invoke();

    private async void CreateButton_Click(object sender, RoutedEventArgs e)
    {
        // Trimmed first; a blank name just puts focus back in the box.
        var name = NewName.Text.Trim();
        if (name.Length == 0) { NewName.Focus(); return; }

        // Starting from the current Claude goes through the same copy as the welcome screen.
        if (NewStartChoice.Visibility == Visibility.Visible && NewStartImport.IsChecked == true)
        {
            // Stays in New mode on failure, so the status text explaining the problem remains on
            // screen.
            if (await MoveAsync(name, _newColor, CreateButton, NewProgress, NewStatus))
                _mode = Mode.Auto;
            Refresh();
            return;
        }

        var profiles = Profiles;
        // Duplicate names are compared ignoring case, matching SuggestName and rename.
        if (profiles.Any(p => string.Equals(p.DisplayName, name, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this, "There's already a profile with that name.", "New profile",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // `ProfileFolder` leaves name sanitising to the OS; a name the file system won't accept
        // (a trailing dot, a reserved device name, a long path) otherwise arrived as a bare
        // ArgumentException mid-click, with nothing for the customer to act on.
        Profile profile;
        try
        {
            var folder = _app.Services.ProfileFolder(name);
            profile = new Profile
            {
                Name = name,
                Color = _newColor,
                IsPrimary = profiles.Count == 0,
                DataDirectory = AppServices.ClaudeDataFolder(folder),
            };
            // Creating the data directory here means a name the file system rejects is caught
            // below, before anything is saved.
            Directory.CreateDirectory(profile.DataDirectory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            Log.Write("create profile folder: " + ex.Message);
            MessageBox.Show(this, "Couldn’t create a folder for this profile. Try a different name.\n\n" + ex.Message,
                "New profile", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Added only after its folder exists. A failed save stops here, leaving the folder but no
        // record of it.
        profiles.Add(profile);
        if (!SaveProfiles(profiles)) return;

        _selectedId = profile.Id;
        _mode = Mode.Auto;
        _app.NotifyProfilesChanged();
        // The new profile is selected and opened immediately after the app is notified.
        _app.OpenProfile(profile);
    }

    /// <summary>
    /// Welcome-screen move: a blank name becomes "Main" and the colour is always Teal.
    /// </summary>
    private async void MoveButton_Click(object sender, RoutedEventArgs e)
        => await MoveAsync(MoveName.Text.Trim().Length > 0 ? MoveName.Text.Trim() : "Main",
            ProfileColor.Teal, MoveButton, MoveProgress, MoveStatus);

    /// <summary>
    /// Returns true only when the data was copied, the profile saved and then opened. Every false
    /// path leaves a reason in the status text, except a cancelled quit or a missing install.
    /// </summary>
    private async Task<bool> MoveAsync(string name, ProfileColor color, Button button, ProgressBar bar, TextBlock status)
    {
        var claude = _app.Services.Claude;
        if (claude is null) { RefreshBanner(); return false; }

        if (_app.Router.Current == SignInRouter.State.RegularClaudeRunning)
        {
            if (MessageBox.Show(this, "Claude is open. Quit it now so its data can be copied safely?",
                    "Move my Claude", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                return false;
            // The button is disabled and the status text set during the quit, so the user cannot
            // start a second move.
            button.IsEnabled = false;
            status.Text = "Quitting Claude…";
            try
            {
                // The quit routine works from a Profile, so a temporary one carrying only the
                // regular data path targets the regular instance.
                await ClaudeWindows.QuitGracefullyAsync(new Profile { DataDirectory = claude.DefaultDataPathAsSeenByClaude }, TimeSpan.FromSeconds(10));
                await Task.Delay(1000); // let it finish writing its lockfile and flushing to disk
            }
            finally
            {
                // Restored even if quitting throws. Such an exception then leaves MoveAsync, since
                // this block has no catch.
                button.IsEnabled = true;
                status.Text = "";
            }
        }

        if (!NormalClaudeHasData())
        {
            // The option is hidden in this case, but `MoveAsync` is also reachable another way
            // and copying a missing folder "moved" an empty profile as if it had succeeded.
            status.Text = "Claude hasn’t been used on this PC yet. Create a new profile instead.";
            return false;
        }

        // Checked after any quit, against a freshly loaded list.
        if (Profiles.Any(p => string.Equals(p.DisplayName, name, StringComparison.OrdinalIgnoreCase)))
        {
            status.Text = "There's already a profile with that name. Choose another name.";
            return false;
        }

        // Data goes into a folder under the profile folder. Cleanup after a failure removes the
        // whole profile folder.
        var folder = _app.Services.ProfileFolder(name);
        var data = AppServices.ClaudeDataFolder(folder);
        button.IsEnabled = false;
        bar.Visibility = Visibility.Visible;
        status.Text = "Copying your Claude data…";
        // `Progress<T>` posts to the creating thread's context — that is what keeps the bar
        // updating inside the async method, and why this must be created here and not
        // captured from the calling code.
        var progress = new Progress<double>(v => bar.Value = v);
        try
        {
            // The copy runs on the thread pool so the window stays responsive. Progress reports
            // still reach the bar on the UI thread.
            var result = await Task.Run(() =>
                DataMigration.Copy(claude.DefaultDataDirectory, data, progress));

            // Write what we know about it _before_ the profile is saved, so the copy always
            // carries its record.
            var profiles = Profiles;
            var profile = new Profile
            {
                Name = name,
                Color = color,
                IsPrimary = profiles.Count == 0,
                DataDirectory = data,
            };
            ImportRecord.Write(profile, claude.DefaultDataDirectory);
            if (profiles.Count == 0)
                profiles.Insert(0, profile);
            else
                profiles.Add(profile);
            // This save sits inside the broad catch, so a failed save is reported in the status
            // text and the copied folder is removed.
            _app.Services.Store.Save(profiles);
            // Integer division rounds the size down to whole megabytes. Example: 3,000,000 bytes
            // logs as 2 MB.
            Log.Write($"moved current Claude into \"{name}\" ({result.Files} files, {result.Bytes / 1_048_576} MB)");
            status.Text = "";
            _selectedId = profile.Id;
            _app.NotifyProfilesChanged();
            _app.OpenProfile(profile);
            return true;
        }
        catch (Exception ex)
        {
            // Any exception from copying, recording or saving ends up here.
            status.Text = "Couldn’t copy Claude’s data: " + ex.Message;
            // Remove the half-made profile folder.
            try { if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true); }
            catch (IOException) { /* left in place on purpose */ }
            catch (UnauthorizedAccessException) { /* likewise */ }
            return false;
        }
        finally
        {
            // Runs on success and failure alike, so the button and progress bar never stay stuck.
            button.IsEnabled = true;
            bar.Visibility = Visibility.Collapsed;
        }
    }

    private void OpenButton_Click(object sender, RoutedEventArgs e)
    {
        // Both launch buttons do nothing without a selection.
        if (Selected is { } profile) _app.OpenProfile(profile);
    }

    private void ClaudeCodeButton_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is { } profile) _app.Launcher.OpenClaudeCode(profile);
    }

    private async void QuitProfileButton_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } profile) return;
        // Disabled while the quit is awaited. The finally block re-enables it and redraws, even if
        // quitting fails.
        QuitProfileButton.IsEnabled = false;
        try { await ClaudeWindows.QuitAsync(profile); }
        finally { QuitProfileButton.IsEnabled = true; Refresh(); }
    }

    private void RenameButton_Click(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        // Ignored when nothing is selected, the box is blank, or the name is exactly unchanged. A
        // change of case only, such as "work" to "Work", still goes through.
        if (Selected is not { } profile || name.Length == 0 || name == profile.DisplayName) return;

        var profiles = Profiles;
        // The duplicate check skips the profile itself, which is what lets a case-only rename
        // pass.
        if (profiles.Any(p => p.Id != profile.Id && string.Equals(p.DisplayName, name, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this, "There's already a profile with that name.", "Rename",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        Update(profile.Id, p => p.Name = name);
    }

    private void PrimaryCheck_Changed(object sender, RoutedEventArgs e)
    {
        // Skipped during Refresh, which sets IsChecked itself, and when the profile is already
        // primary.
        if (_refreshing || Selected is not { IsPrimary: false } profile) return;
        var profiles = Profiles;
        // Exactly one profile ends up primary: the selected one.
        foreach (var p in profiles) p.IsPrimary = p.Id == profile.Id;
        // On a failed save, Refresh puts the checkbox back to the stored state.
        if (!SaveProfiles(profiles)) { Refresh(); return; }
        _app.NotifyProfilesChanged(); // rebuilds the notification icon, so the dot follows
    }

    private void ShowFolderButton_Click(object sender, RoutedEventArgs e)
    {
        // The path is quoted so folders with spaces open correctly; nothing happens if the folder
        // is missing.
        if (Selected is { DataDirectory: var dir } && Directory.Exists(dir))
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{dir}\"") { UseShellExecute = true });
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } profile) return;
        if (MessageBox.Show(this,
                $"Delete the profile “{profile.DisplayName}”?\n\nIts Claude data on this PC (sign-in, local Code sessions, settings) is deleted. Chats saved in the Claude account stay in the account.",
                "Delete profile", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            return;

        // The profile's app is force-quit first, then the shortened list is saved. The folder is
        // deleted only if that save succeeds.
        ClaudeWindows.ForceQuit(profile);
        var profiles = Profiles.Where(p => p.Id != profile.Id).ToList();
        if (!SaveProfiles(profiles)) return;
        try
        {
            // Deletes the directory containing DataDirectory, not just DataDirectory. Failures are
            // only logged, since the profile is already gone from the list.
            Directory.Delete(System.IO.Path.GetDirectoryName(profile.DataDirectory)!, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Write("delete folder: " + ex.Message);
        }
        // Clearing the selection lets Refresh pick the first remaining profile.
        _selectedId = null;
        _app.NotifyProfilesChanged();
    }

    // ---- preferences: license + startup ------------------------------------------------

    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        // On success the key box is cleared. On failure, a non-empty device-limit list opens the
        // paywall instead.
        if (await _app.License.ActivateAsync(KeyBox.Text)) KeyBox.Text = "";
        else if (_app.License.DeviceLimitDevices.Count > 0) _app.ShowPaywall();
        RefreshLicense();
    }

    private void BuyButton_Click(object sender, RoutedEventArgs e) => _app.License.Buy();

    private async void DeactivateButton_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this,
                "Deactivate this PC? Your profiles here stop opening until you activate a license again.",
                "Deactivate", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;
        // Runs only after the user confirms; the tile is redrawn afterwards.
        await _app.License.DeactivateThisPcAsync();
        RefreshLicense();
    }

    // ---- startup -----------------------------------------------------------------------

    private async Task RefreshStartupAsync()
    {
        // null means Windows withheld the answer (policy); show unchecked and un-clickable
        // rather than pretending.
        bool? state = await StartupRegistration.IsEnabledAsync();
        StartupCheck.IsEnabled = state.HasValue;
        StartupCheck.IsChecked = state ?? false;
    }

    private async void StartupCheck_Click(object sender, RoutedEventArgs e)
    {
        // The choice is remembered before Windows is asked, whether or not Windows then allows it.
        StartupRegistration.RememberChoice(_app.Services, StartupCheck.IsChecked == true);
        var result = await StartupRegistration.SetEnabledAsync(StartupCheck.IsChecked == true);
        // Shows a message only when enabling fails. Afterwards the checkbox is re-read from
        // Windows, so it shows the real state.
        if (StartupCheck.IsChecked == true && result == false)
        {
            MessageBox.Show(this,
                "Windows didn't allow it. Turn Sessions Pro on in Settings → Apps → Startup.",
                "Start at sign-in", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        await RefreshStartupAsync();
    }

    /// <summary>
    /// Auto covers both the welcome and detail panels; the profile count picks between them.
    /// </summary>
    private enum Mode { Auto, New, Settings }

    /// <summary>One row in the left list.</summary>
    private sealed record Row(
        Profile Profile,
        ImageSource Badge,
        string Name,
        string Subtitle,
        Visibility RunningVisibility,
        Visibility UsageVisibility,
        double SessionUsed,
        double WeekUsed,
        Brush SessionBrush,
        Brush WeekBrush,
        double UsageOpacity,
        string UsageTip);
}
