using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Threading;
using SessionsPro.Core;

namespace SessionsPro.App;

/// <summary>
/// Stands in for the regular Claude so a sign-in's callback reaches the profile that asked for it.
///
/// A second launch of Claude finds the running one by a message-only window of class
/// Chrome_MessageWindow titled with Claude's data folder, and hands it its command line in a
/// WM_COPYDATA message; the browser's claude:// callback arrives that way. While the regular Claude
/// isn't running, the router owns that window, so those launches come here: a link goes to the
/// profile whose sign-in it belongs to, a plain launch opens the primary profile. While the regular
/// Claude runs it holds the window itself, and the router steps aside.
/// </summary>
sealed class SignInRouter : IDisposable
{
    public enum State
    {
        /// <summary>Claude isn't installed, or the router hasn't started.</summary>
        NotRouting,
        /// <summary>The router holds the regular Claude's hand-off window.</summary>
        Active,
        /// <summary>The regular Claude holds it, so links go to it.</summary>
        RegularClaudeRunning,
    }

    private const string MessageWindowClass = "Chrome_MessageWindow";

    private readonly AppServices _services;
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    private readonly DispatcherTimer _check = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly LinkDeduplicator _dedup = new();
    private readonly SignInTracker _tracker = new();
    // Held for as long as the window class lives, so the collector never frees what Windows calls.
    private readonly Native.WndProc _windowProc;
    private bool _classRegistered;
    private nint _window;

    public State Current { get; private set; } = State.NotRouting;

    public event Action<State>? StateChanged;
    /// <summary>A claude:// link and the profile it belongs to, or null for the primary profile.</summary>
    public event Action<string, Profile?>? LinkReceived;
    /// <summary>Claude was started with no link.</summary>
    public event Action? PlainLaunch;
    /// <summary>Several profiles are waiting for a sign-in: the person has to say which.</summary>
    public event Action<string, IReadOnlyList<SignIn.Waiting>>? LinkNeedsChoice;

    public SignInRouter(AppServices services)
    {
        _services = services;
        _windowProc = WindowProc;
        _check.Tick += (_, _) => Check();
    }

    public void Start()
    {
        Check();
        _check.Start();
    }

    /// <summary>The person picked the profile a link belongs to: that sign-in has gone home.</summary>
    public void ChoiceMade(SignIn.Waiting chosen) => _tracker.Delivered(chosen.Profile, chosen.StartedAt);

    public void Dispose()
    {
        _check.Stop();
        DestroyWindow();
    }

    /// <summary>Takes the hand-off window while the regular Claude isn't running, and gives it up while it is.</summary>
    private void Check()
    {
        try
        {
            if (_services.Claude is not { } claude)
            {
                DestroyWindow();
                SetState(State.NotRouting);
                return;
            }
            var folder = claude.DefaultDataPathAsSeenByClaude;
            // Finds whichever hand-off window is there: the router's own, or the regular Claude's.
            var owner = ClaudeWindows.MainProcessId(new Profile { Name = "Regular Claude", DataDirectory = folder });
            if (owner != 0 && owner != Environment.ProcessId)
            {
                DestroyWindow();
                SetState(State.RegularClaudeRunning);
                return;
            }
            if (_window == 0) CreateWindow(folder);
            SetState(_window != 0 ? State.Active : State.NotRouting);
        }
        catch (Exception ex)
        {
            Log.Write("router: " + ex.Message);
        }
    }

    private void SetState(State state)
    {
        if (state == Current) return;
        Current = state;
        Log.Write("router: " + state);
        StateChanged?.Invoke(state);
    }

    /// <summary>A message-only window of Chromium's class, titled as the regular Claude titles its own.</summary>
    private void CreateWindow(string title)
    {
        var instance = Native.GetModuleHandle(null);
        if (!_classRegistered)
        {
            var windowClass = new Native.WNDCLASSEX
            {
                cbSize = Marshal.SizeOf<Native.WNDCLASSEX>(),
                lpfnWndProc = _windowProc,
                hInstance = instance,
                lpszClassName = MessageWindowClass,
            };
            if (Native.RegisterClassEx(ref windowClass) == 0)
            {
                Log.Write("router: the window class wasn't registered (" + Marshal.GetLastWin32Error() + ")");
                return;
            }
            _classRegistered = true;
        }
        _window = Native.CreateWindowEx(0, MessageWindowClass, title, 0, 0, 0, 0, 0,
            Native.HWND_MESSAGE, 0, instance, 0);
        if (_window == 0) Log.Write("router: the window wasn't created (" + Marshal.GetLastWin32Error() + ")");
    }

    private void DestroyWindow()
    {
        if (_window == 0) return;
        _ = Native.DestroyWindow(_window);
        _window = 0;
    }

    /// <summary>
    /// A second launch's command line. The bytes are copied while the message lasts and handled
    /// afterwards, and TRUE tells the sender it was taken, so it ends quietly.
    /// </summary>
    private nint WindowProc(nint hwnd, uint message, nint wParam, nint lParam)
    {
        if (message != Native.WM_COPYDATA) return Native.DefWindowProc(hwnd, message, wParam, lParam);
        try
        {
            var data = Marshal.PtrToStructure<Native.COPYDATASTRUCT>(lParam);
            var bytes = new byte[data.cbData];
            Marshal.Copy(data.lpData, bytes, 0, data.cbData);
            _dispatcher.BeginInvoke(() => Handle(bytes));
        }
        catch (Exception ex)
        {
            Log.Write("router: " + ex.Message);
        }
        return 1;
    }

    private void Handle(byte[] message)
    {
        try
        {
            // Chromium sends UTF-16; UTF-8 is the fallback.
            var link = SignIn.LinkFromSingleInstanceMessage(Encoding.Unicode.GetString(message))
                ?? SignIn.LinkFromSingleInstanceMessage(Encoding.UTF8.GetString(message));
            if (link is null)
            {
                Log.Write("router: Claude started with no link");
                PlainLaunch?.Invoke();
                return;
            }
            // The link itself carries a sign-in's code, so it is never logged.
            var now = DateTime.Now;
            if (!_dedup.IsNew(link, now))
            {
                Log.Write("router: a repeated link was dropped");
                return;
            }
            switch (_tracker.Decide(_services.Store.Load(), now))
            {
                case SignInTracker.Decision.ToProfile to:
                    _tracker.Delivered(to.Profile, to.SignInStartedAt);
                    Log.Write($"router: link for {to.Profile.DisplayName}");
                    LinkReceived?.Invoke(link, to.Profile);
                    break;
                case SignInTracker.Decision.Ask ask:
                    Log.Write($"router: {ask.Candidates.Count} profiles are signing in; asking");
                    LinkNeedsChoice?.Invoke(link, ask.Candidates);
                    break;
                default:
                    Log.Write("router: link for the primary profile");
                    LinkReceived?.Invoke(link, null);
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Write("router: handling a launch: " + ex.Message);
        }
    }
}
