using System.Text;

namespace SessionsPro.Core;

/// <summary>
/// The contract between a second launch and the router already running: ONE mutex name
/// both sides open, and ONE pipe name both sides connect.
/// </summary>
public static class SingleInstance
{
    /// <summary>
    /// The Local prefix scopes the mutex to the current login session, so each session can run its
    /// own router.
    /// </summary>
    public const string MutexName = @"Local\SessionsProForClaude.SingleInstance";

    private const string PipePrefix = "SessionsProForClaude.Activation";

    // The pipe name, per user and session. Shared for the same reason the mutex is:
    // both sides must build exactly the same name.
    public static string PipeName(string userSid, int sessionId)
    {
        StringBuilder identity = new();
        // A null SID is treated as empty and ends up as "nouser".
        foreach (char c in userSid ?? "")
            // ASCII only: a SID is, and building this identically in every implementation
            // must not turn on what one of them's notion of a letter or digit is.
            if (char.IsAsciiLetterOrDigit(c) || c == '-') identity.Append(c);
        // Example: SID "S-1-5-21" in session 2 gives "SessionsProForClaude.Activation.S-1-5-21.2".
        return $"{PipePrefix}.{(identity.Length > 0 ? identity.ToString() : "nouser")}.{sessionId}";
    }
}
