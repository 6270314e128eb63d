using System.Diagnostics;
using System.Windows.Threading;
using SessionsPro.Core;

namespace SessionsPro.App;

/// <summary>
/// The licence as the app lives it: the 1-hour preview that starts once a profile is signed in, the
/// close countdown after it, buying and activating a key, the device limit, and keeping the token fresh.
/// Every record is the Core's <see cref="LicenseState"/>; this class drives it from a one-second timer.
/// </summary>
sealed class LicenseController(AppServices services)
{
    /// <summary>How long a checkout is polled for its key before the wait is given up.</summary>
    private static readonly TimeSpan CheckoutWait = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan CheckoutPoll = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan RefreshCheck = TimeSpan.FromHours(6);

    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private Access? _last;
    // Set when the preview ran out in front of the person, which ends in Close All rather than Close Profiles.
    private bool _ranOutThisRun;
    private bool _closed;
    private bool _evaluationRead;
    private DateTimeOffset _nextRefresh;
    private string? _checkoutRef;
    // The key that hit the device limit, kept for the Device Pack and the retry after it.
    private string? _limitKey;

    /// <summary>Anything the licence tile, Settings or the paywall show has changed.</summary>
    public event Action? Changed;
    /// <summary>The preview ran out during this run.</summary>
    public event Action? PaywallNeeded;
    /// <summary>The preview ran out during this run and its close countdown ended with no licence.</summary>
    public event Action? CloseEverything;
    /// <summary>The preview was over before (a relaunch, a deactivation) and the countdown ended: close the profiles, stay in the tray.</summary>
    public event Action? CloseProfiles;

    /// <summary>Whether the app stays in the tray after Close All (the paywall says what closes).</summary>
    public Func<bool>? KeepsRunningAfterPreview { get; set; }

    public Access Access => services.License.Access(services.DeviceId);
    public bool IsLicensed => Access is Access.Licensed;
    public bool PreviewOver => Access is Access.Expired;
    /// <summary>Anything but a preview that is over: before it starts, a profile must open to be signed in.</summary>
    public bool CanOpenProfiles => !PreviewOver;

    /// <summary>The stored key's last characters, e.g. "…7Q2K"; null with no stored key.</summary>
    public string? LicenseKeyHint => services.License.Read() is { Key: var key } ? "…" + key[Math.Max(0, key.Length - 4)..] : null;

    /// <summary>A call to the licence server is under way.</summary>
    public bool Busy { get; private set; }
    /// <summary>Buy's checkout is open and its key not yet claimed.</summary>
    public bool WaitingForPayment => _checkoutRef is not null;
    public bool DevicePackPending { get; private set; }
    /// <summary>The last failure, in words.</summary>
    public string? Message { get; private set; }
    public IReadOnlyList<LicenseClient.Device> DeviceLimitDevices { get; private set; } = [];

    public void Start()
    {
        _last = Access;
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
        Tick();
    }

    /// <summary>
    /// The preview's start rule, shared with <see cref="PreviewWatcher"/>: it starts once any of
    /// these profiles is signed in. True when it has started.
    /// </summary>
    public static bool StartPreviewOnceSignedIn(AppServices services, IEnumerable<Profile> profiles)
    {
        if (!profiles.Any(p => ProfileSignIn.IsSignedInNow(p.DataDirectory))) return false;
        services.License.StartEvaluationIfNeeded();
        Log.Write("preview started");
        return true;
    }

    private void Tick()
    {
        try
        {
            var now = DateTimeOffset.UtcNow;
            if (now >= _nextRefresh)
            {
                _nextRefresh = now + RefreshCheck;
                _ = RefreshTokenAsync();
            }

            var access = Access;
            // The watcher keeps the preview in force if the tray app quits before it is over.
            if (access is Access.NotStarted && StartPreviewOnceSignedIn(services, services.Store.Load()))
            {
                access = Access;
                PreviewWatcher.Start(services);
            }
            // Once the preview is on, the server's start is read once, so a reinstall doesn't restart it.
            if (access is Access.Evaluating or Access.Expired && !_evaluationRead)
            {
                _evaluationRead = true;
                _ = ReadServerEvaluationAsync();
            }

            var countingDown = access is Access.Evaluating;
            if (access is Access.Expired)
            {
                if (_last is Access.Evaluating)
                {
                    _ranOutThisRun = true;
                    PaywallNeeded?.Invoke();
                }
                HoldCloseForPurchase();
                var remaining = services.License.CloseCountdownRemaining();
                countingDown = remaining > TimeSpan.Zero;
                if (!countingDown && !_closed)
                {
                    _closed = true;
                    // The paywall and the licence tile show that the countdown has ended.
                    Changed?.Invoke();
                    if (_ranOutThisRun) CloseEverything?.Invoke();
                    else CloseProfiles?.Invoke();
                }
            }
            var changed = access.GetType() != _last?.GetType();
            _last = access;
            if (countingDown || changed) Changed?.Invoke();
        }
        catch (Exception ex)
        {
            Log.Write("licence: " + ex.Message);
        }
    }

    /// <summary>
    /// While a purchase is under way (a checkout open, or a key at its device limit) the close
    /// countdown stands still, each kind for at most one countdown length in all, across relaunches.
    /// </summary>
    private void HoldCloseForPurchase()
    {
        var license = services.License;
        if ((!WaitingForPayment && DeviceLimitDevices.Count == 0) || license.CloseDeadline() is not { } deadline) return;
        var holds = license.ReadCloseHolds();
        var limit = LicenseVerifier.CloseCountdownLength.TotalSeconds;
        // One tick's worth, in whole seconds, since the deadline is kept in whole seconds.
        var tick = _timer.Interval.TotalSeconds;
        if (WaitingForPayment && holds.CheckoutSeconds < limit)
            holds = holds with { CheckoutSeconds = holds.CheckoutSeconds + tick };
        else if (DeviceLimitDevices.Count > 0 && holds.DeviceLimitSeconds < limit)
            holds = holds with { DeviceLimitSeconds = holds.DeviceLimitSeconds + tick };
        else
            return;
        license.SaveCloseHolds(holds);
        license.SetCloseDeadline(deadline.AddSeconds(tick));
    }

    /// <summary>Renews the token when it is due. Offline keeps the old one, which the grace carries.</summary>
    private async Task RefreshTokenAsync()
    {
        if (services.License.Read() is not { } stored
            || LicenseVerifier.VerifyIgnoringExpiry(stored.Token, services.DeviceId) is not { } payload
            || !LicenseVerifier.NeedsRefresh(payload, DateTimeOffset.UtcNow)) return;
        try
        {
            var token = await services.LicenseClient.ValidateAsync(stored.Token);
            if (LicenseVerifier.Verify(token, services.DeviceId) is null)
            {
                Log.Write("licence refresh: the new token didn't verify");
                return;
            }
            services.License.ReplaceIfUnchanged(stored, stored with { Token = token });
        }
        catch (LicenseClient.Failure f) when (f.InvalidatesLicense)
        {
            services.License.ReplaceIfUnchanged(stored, null);
            Message = f.Message;
            Log.Write("licence removed: " + f.Kind);
        }
        catch (LicenseClient.Failure f)
        {
            Log.Write("licence refresh: " + f.Message);
        }
        Changed?.Invoke();
    }

    /// <summary>Adopts the server's evaluation start when it is earlier; offline, the local one stands.</summary>
    private async Task ReadServerEvaluationAsync()
    {
        try
        {
            var (started, performed) = await services.LicenseClient.EvaluationAsync(services.DeviceId);
            services.License.AdoptEarlierEvaluationStart(started);
            if (performed is { } serverTime) services.License.NoteServerTime(serverTime);
            Changed?.Invoke();
        }
        catch (LicenseClient.Failure f)
        {
            Log.Write("evaluation start: " + f.Message);
        }
    }

    /// <summary>Activates this PC with <paramref name="key"/>; false with <see cref="Message"/> saying why.</summary>
    public async Task<bool> ActivateAsync(string key)
    {
        key = key.Trim();
        if (key.Length == 0)
        {
            Message = "Enter your license key.";
            Changed?.Invoke();
            return false;
        }
        Busy = true;
        Changed?.Invoke();
        try
        {
            var activation = await services.LicenseClient.ActivateAsync(key, services.DeviceId, Environment.MachineName, services.AppVersion);
            if (LicenseVerifier.Verify(activation.Token, services.DeviceId) is null)
            {
                Message = "The license server's answer couldn't be verified. Try again shortly.";
                return false;
            }
            services.License.Write(new LicenseState.Stored(key, activation.Token));
            Message = null;
            DeviceLimitDevices = [];
            _limitKey = null;
            _checkoutRef = null;
            DevicePackPending = false;
            _closed = _ranOutThisRun = false;
            services.License.ClearCloseDeadline();
            Log.Write("licence activated");
            return true;
        }
        catch (LicenseClient.Failure f)
        {
            Message = f.Message;
            if (f.Kind == LicenseClient.FailureKind.DeviceLimit)
            {
                DeviceLimitDevices = f.Devices;
                _limitKey = key;
            }
            return false;
        }
        finally
        {
            Busy = false;
            Changed?.Invoke();
        }
    }

    /// <summary>Opens the checkout in the browser and waits for its key; while waiting, opens the same checkout again.</summary>
    public void Buy()
    {
        var polling = _checkoutRef is not null;
        _checkoutRef ??= LicenseClient.NewCheckoutRef();
        OpenInBrowser(services.LicenseClient.BuyUrl(_checkoutRef));
        if (!polling) _ = ClaimWhenPaidAsync(_checkoutRef);
        Changed?.Invoke();
    }

    private async Task ClaimWhenPaidAsync(string reference)
    {
        var until = DateTime.UtcNow + CheckoutWait;
        while (_checkoutRef == reference && DateTime.UtcNow < until)
        {
            await Task.Delay(CheckoutPoll);
            string? key;
            try
            {
                key = await services.LicenseClient.ClaimAsync(reference);
            }
            catch (LicenseClient.Failure f) when (f.Kind == LicenseClient.FailureKind.Offline)
            {
                continue;
            }
            catch (LicenseClient.Failure f)
            {
                Message = f.Message;
                break;
            }
            if (key is null) continue;
            if (!await ActivateAsync(key)) break;
            return;
        }
        if (_checkoutRef != reference) return;
        _checkoutRef = null;
        Message ??= "No payment came through. Buy again whenever you're ready.";
        Changed?.Invoke();
    }

    /// <summary>The checkout for more computers on the key that hit its device limit.</summary>
    public async Task BuyDevicePackAsync()
    {
        if (_limitKey is not { } key) return;
        Busy = true;
        Changed?.Invoke();
        try
        {
            var checkout = await services.LicenseClient.DevicePackCheckoutAsync(key);
            OpenInBrowser(checkout.Url);
            DevicePackPending = true;
            Message = null;
        }
        catch (LicenseClient.Failure f)
        {
            Message = f.Message;
        }
        finally
        {
            Busy = false;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// After a computers-added link: activates again with the key that hit the limit, or, when the
    /// caller knows this computer is unlocked already, just ends the wait.
    /// </summary>
    public void RetryAfterDevicePack(bool unlockedNow)
    {
        if (!unlockedNow && _limitKey is { } key)
        {
            _ = ActivateAsync(key);
            return;
        }
        DevicePackPending = false;
        Changed?.Invoke();
    }

    /// <summary>Frees this PC's seat on the key. A failure that voids the licence removes it anyway; any other keeps it.</summary>
    public async Task DeactivateThisPcAsync()
    {
        if (services.License.Read() is not { } stored) return;
        Busy = true;
        Changed?.Invoke();
        try
        {
            await services.LicenseClient.DeactivateAsync(stored.Key, services.DeviceId);
            services.License.ReplaceIfUnchanged(stored, null);
            Message = null;
            Log.Write("licence deactivated");
        }
        catch (LicenseClient.Failure f) when (f.InvalidatesLicense)
        {
            services.License.ReplaceIfUnchanged(stored, null);
            Message = f.Message;
        }
        catch (LicenseClient.Failure f)
        {
            Message = f.Message;
        }
        finally
        {
            Busy = false;
            Changed?.Invoke();
        }
    }

    internal static void OpenInBrowser(Uri url) =>
        Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true })?.Dispose();
}
