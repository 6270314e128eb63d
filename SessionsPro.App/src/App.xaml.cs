using System.Linq;
using System.Threading;
using System.Windows;
using SessionsPro.Core;

namespace SessionsPro.App;

public partial class App : Application
{
    /// <summary>
    /// Keyed to the user's SID and session so each signed-in user, and each session of one user,
    /// gets its own pipe; the SID is null when the identity cannot be read.
    /// </summary>
    private static readonly string PipeName = SingleInstance.PipeName(CurrentUserSid(), CurrentSessionId());

    private Mutex? _mutex;
    private AppController? _controller;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Runs only the preview checker.
        if (e.Args.Contains("--watch-preview"))
        {
            // The watcher process never takes the single-instance mutex, so it can run beside the
            // tray app; it shuts itself down when the check finishes.
            _ = RunPreviewWatcherAsync();
            return;
        }

        var args = ActivationArguments(e.Args);

        // Local\ scopes the mutex to this Windows session. The first instance keeps the handle
        // until exit, so a later launch in the same session sees firstInstance false.
        _mutex = new Mutex(true, SingleInstance.MutexName, out var firstInstance);
        if (!firstInstance)
        {
            // A second launch while the app is already running: hand the request to the running
            // instance and leave.
            ForwardToFirstInstance(args);
            Shutdown();
            return;
        }

        // Marked handled so a failure in a UI handler is logged and the tray app keeps running
        // instead of closing every window.
        DispatcherUnhandledException += (_, ex) =>
        {
            Log.Write("unhandled: " + ex.Exception);
            ex.Handled = true;
        };

        _controller = new AppController();
        _controller.Start(args);
        // Started after the controller exists, because forwarded arguments are dispatched to it.
        _ = ListenForActivationsAsync();
    }

    private async Task RunPreviewWatcherAsync()
    {
        try
        {
            await PreviewWatcher.RunAsync();
        }
        catch (Exception ex)
        {
            Log.Write("preview checker: " + ex);
        }
        finally
        {
            Shutdown();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _controller?.Dispose();
        _mutex?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// The arguments this process was started with. A start at sign-in and a started link
    /// activate the app rather than adding an argument, so they are read from the activation.
    /// </summary>
    private static string[] ActivationArguments(string[] args)
    {
        try
        {
            var activation = global::Windows.ApplicationModel.AppInstance.GetActivatedEventArgs();

            // Windows' own sign-in relaunch is the one launch that passes nothing at all: no
            // argument, and no record to read back. This flag is the only thing that tells it apart
            // from an ordinary start, so the next lines cannot be moved in front of it.
            if (activation is global::Windows.ApplicationModel.Activation.IStartupTaskActivatedEventArgs)
                return args.Append("--background").ToArray();

            if (activation is global::Windows.ApplicationModel.Activation.IProtocolActivatedEventArgs protocol)
                return args.Append(protocol.Uri.AbsoluteUri).ToArray();
        }
        catch (Exception) { } // not running with a package identity (loose build): nothing to read

        return args;
    }

    /// <summary>Keyed to this account and this session, so two users (or two sessions) on one computer do not step on each other.</summary>
    private static string CurrentUserSid()
    {
        try
        {
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            return identity.User?.Value;
        }
        catch (Exception) { return null; }
    }

    /// <summary>The Windows session this process runs in.</summary>
    private static int CurrentSessionId()
    {
        using var process = System.Diagnostics.Process.GetCurrentProcess();
        return process.SessionId;
    }

    private static void ForwardToFirstInstance(string[] args)
    {
        try
        {
            using var pipe = new System.IO.Pipes.NamedPipeClientStream(
                ".", PipeName, System.IO.Pipes.PipeDirection.Out, System.IO.Pipes.PipeOptions.CurrentUserOnly);
            // Throws after three seconds if the first instance is not listening; the catch below
            // logs it and this launch still shuts down.
            pipe.Connect(timeout: 3000);
            // Windows blocks a background process from bringing its own window forward. The running
            // instance is another process, so it needs to be allowed, or this forward can
            // quietly do nothing.
            if (Native.GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var asker) && asker != 0)
                Native.AllowSetForegroundWindow((int)asker);
            using var writer = new System.IO.StreamWriter(pipe);
            // An empty launch is sent as --show so the running instance brings its window forward;
            // arguments go one per line.
            writer.Write(string.Join("\n", args.Length == 0 ? new[] { "--show" } : args));
        }
        catch (Exception ex)
        {
            Log.Write("forward to first instance failed: " + ex.Message);
        }
    }

    /// <summary>
    /// A second launch (with --show or background) hands its arguments here, so a show request
    /// and a link that started this process both reach the one window that is running.
    /// </summary>
    private async Task ListenForActivationsAsync()
    {
        while (true)
        {
            try
            {
                // One instance at a time: each pass serves one sender, reads until it closes the
                // pipe, then makes a fresh server for the next.
                using var pipe = new System.IO.Pipes.NamedPipeServerStream(
                    PipeName, System.IO.Pipes.PipeDirection.In, 1,
                    System.IO.Pipes.PipeTransmissionMode.Byte, System.IO.Pipes.PipeOptions.CurrentUserOnly | System.IO.Pipes.PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync();
                using var reader = new System.IO.StreamReader(pipe);
                var text = await reader.ReadToEndAsync();
                // Empty entries are dropped, so a trailing newline adds no argument.
                var args = text.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                // The controller owns WPF windows, so the arguments are handed to the UI thread.
                Dispatcher.Invoke(() => _controller?.HandleArguments(args, fromSecondLaunch: true));
            }
            catch (Exception ex)
            {
                Log.Write("activation pipe: " + ex.Message);
                // The pause keeps a failure that repeats at once from spinning the loop.
                await Task.Delay(1000);
            }
        }
    }
}
