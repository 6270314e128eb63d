namespace SessionsPro.App;

using System.Diagnostics;
using System.Runtime.InteropServices;
using SessionsPro.Core;

// Finds a running Claude's windows and shuts one Claude down.
internal static class ClaudeWindows
{
    // How long a process may linger after its last window has gone before it is ended.
    private static readonly TimeSpan WindowsGoneGrace = TimeSpan.FromSeconds( 3 );

    [DllImport( "user32.dll", CharSet = CharSet.Unicode )]
    private static extern nint FindWindowEx( nint parent, nint after,
        string? className, string? title );

    // Zero means nothing is running, not an error: no Claude exists.
    public static uint MainProcessId( Core.Profile profile )
    {
        // Chromium titles its message window with the data directory, which is what ties this
        // window to one profile.
        nint hwnd = FindMessageWindow( profile.DataDirectory );
        // The process id is that of the message window's owner, the process holding this profile's
        // data directory.
        return hwnd == nint.Zero ? 0u : Native.ProcessId( hwnd );
    }

    public static bool IsRunning( Core.Profile profile ) => MainProcessId( profile ) != 0;

    // True only when the running process shows a visible, titled window.
    public static bool HasWindow( Core.Profile profile )
    {
        uint pid = MainProcessId( profile );
        return pid != 0 && TopLevelWindows( pid ).Count != 0;
    }

    // A running profile without a window is running in the background, which is where a profile
    // sits after its window was closed.
    public static string StatusText( Core.Profile profile ) =>
        !IsRunning( profile ) ? "Not running" : !HasWindow( profile ) ? "Running in the background" : "Running";

    // Running profiles keyed by process id; profiles that are not running are left out.
    public static Dictionary<uint, Core.Profile> RunningByProcess( IEnumerable<Core.Profile> profiles )
    {
        Dictionary<uint, Core.Profile> result = [];
        foreach ( Core.Profile profile in profiles )
        {
            uint pid = MainProcessId( profile );
            // If two profiles resolve to the same process id, the later profile replaces the
            // earlier one.
            if ( pid != 0 ) result[pid] = profile;
        }

        return result;
    }

    // Every visible titled Chrome_WidgetWin_1 of one process.
    public static List<nint> TopLevelWindows( uint pid )
    {
        List<nint> result = [];
        _ = Native.EnumWindows( ( h, _ ) =>
        {
            // Returning true in the callback continues the enumeration, so every window is
            // checked.
            if ( Native.ProcessId( h ) == pid && Native.IsWindowVisible( h ) &&
                Native.ClassName( h ) == "Chrome_WidgetWin_1" && Native.WindowText( h ).Length > 0 )
            {
                result.Add( h );
            }

            return true;
        }, nint.Zero );
        return result;
    }

    // Returns false when the profile is not running or has no window.
    public static bool BringToFront( Core.Profile profile )
    {
        uint pid = MainProcessId( profile );
        if ( pid == 0 ) return false;

        // The first window in enumeration order is used, with no preference among several.
        nint hwnd = TopLevelWindows( pid ).FirstOrDefault();
        if ( hwnd == nint.Zero ) return false;

        if ( Native.IsIconic( hwnd ) ) Native.ShowWindow( hwnd, Native.SW_RESTORE );
        // The result is discarded; Windows may decline to move the window forward, and true is
        // still returned.
        _ = Native.SetForegroundWindow( hwnd );
        return true;
    }

    // Graceful: WM_CLOSE to every visible top-level window of the profile's process, then the
    // process is ended if it lingers.
    public static Task QuitAsync( Core.Profile profile ) => QuitGracefullyAsync( profile, TimeSpan.FromSeconds( 10 ) );

    // No message at all: ends the process tree at once.
    public static void ForceQuit( Core.Profile profile )
    {
        uint pid = MainProcessId( profile );
        if ( pid == 0 ) return;

        try
        {
            using Process process = Process.GetProcessById( (int)pid );
            // GetProcessById throws ArgumentException when the id no longer names a running
            // process.
            process.Kill( entireProcessTree: true );
        }
        catch ( ArgumentException )
        {
            // Gone already.
        }
        catch ( InvalidOperationException )
        {
            // Exited between the two calls.
        }
    }

    public static async Task QuitGracefullyAsync( Core.Profile profile, TimeSpan timeout )
    {
        uint pid = MainProcessId( profile );
        if ( pid == 0 ) return;

        Process process;
        try
        {
            process = Process.GetProcessById( (int)pid );
        }
        catch ( ArgumentException )
        {
            return;
        }

        using ( process )
        {
            List<nint> windows = TopLevelWindows( pid );
            // PostMessage only queues WM_CLOSE and does not wait, so the loop below watches for
            // the result.
            foreach ( nint hwnd in windows ) _ = Native.PostMessage( hwnd, Native.WM_CLOSE, nint.Zero, nint.Zero );

            // A process that had no window was asked nothing, so its grace counts as already spent
            // and it is ended at once.
            DateTime started = DateTime.UtcNow;
            // With a 3 second grace, a process with no windows gets windowsGoneAt set to 3 seconds
            // before the start. The first check inside the loop then sees the grace as elapsed and
            // breaks.
            DateTime? windowsGoneAt = windows.Count == 0 ? started - WindowsGoneGrace : null;
            // Polls every 250 ms. The loop stops when the process exits, when the timeout passes
            // (10 s through QuitAsync), or 3 s after the last window disappears, whichever comes
            // first.
            while ( !HasExited( process ) && DateTime.UtcNow - started < timeout )
            {
                // Only the first moment the windows are seen gone is kept, so the grace is not
                // pushed back on later polls.
                if ( windowsGoneAt == null && TopLevelWindows( pid ).Count == 0 ) windowsGoneAt = DateTime.UtcNow;
                if ( windowsGoneAt is { } gone && DateTime.UtcNow - gone >= WindowsGoneGrace ) break;

                await Task.Delay( 250 );
            }

            // Getting here does not mean the process exited: the loop may have stopped on the
            // timeout or the grace break.
            if ( HasExited( process ) )
            {
                Log.Write( $"{profile.DisplayName}: Claude quit on its own" );
                return;
            }

            Log.Write( $"{profile.DisplayName}: windows closed, ending Claude" );
            try
            {
                // The whole tree is ended so child processes do not outlive the main one. The wait
                // afterwards is capped at 5 seconds.
                process.Kill( entireProcessTree: true );
                using CancellationTokenSource wait = new( TimeSpan.FromSeconds( 5 ) );
                await process.WaitForExitAsync( wait.Token );
            }
            catch ( Exception e ) when ( e is InvalidOperationException or OperationCanceledException or
                System.ComponentModel.Win32Exception or AggregateException )
            {
                // The process ended between the check and the call, or its group never closed.
                Log.Write( "quit Claude: " + e.Message );
            }
        }
    }

    // A process this monitor cannot query is treated as alive.
    private static bool HasExited( Process p )
    {
        try
        {
            return p.HasExited;
        }
        catch ( InvalidOperationException )
        {
            // InvalidOperationException means no process is associated with this object, so it
            // counts as exited.
            return true;
        }
        catch ( System.ComponentModel.Win32Exception )
        {
            // Access errors count as alive, so the loop keeps polling until the timeout and then
            // tries Kill.
            return false;
        }
    }

    // Tried with the directory as given, then without a trailing backslash.
    private static nint FindMessageWindow( string dataDirectory )
    {
        nint hwnd = FindWindowEx( Native.HWND_MESSAGE, nint.Zero, "Chrome_MessageWindow", dataDirectory );
        // The second lookup matches a message window titled without the trailing backslash the
        // directory string carries.
        return hwnd != nint.Zero
            ? hwnd
            : FindWindowEx( Native.HWND_MESSAGE, nint.Zero, "Chrome_MessageWindow", dataDirectory.TrimEnd( '\\' ) );
    }
}
