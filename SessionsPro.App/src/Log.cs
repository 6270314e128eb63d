namespace SessionsPro.App;

/// <summary>
/// The app's diary, a text file in its state folder. Called from catch blocks and from the pipe
/// listener's thread, so it is safe from any thread and never throws.
/// </summary>
static class Log
{
    private static readonly object Gate = new();

    /// <summary>In %LOCALAPPDATA%\SessionsPro, the folder AppServices.StateDirectory names.</summary>
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SessionsPro", "sessionspro.log");

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // The process id tells the tray app's lines from the preview watcher's.
                File.AppendAllText(FilePath,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Environment.ProcessId}] {message}{Environment.NewLine}");
            }
        }
        catch (Exception)
        {
            // A log that can't be written is not worth failing the caller for.
        }
    }
}
