using System.Text.Json;

namespace SessionsPro.Core;

/// <summary>
/// The Core's reading of a profile's own sign-in state: whether its official app leaves it
/// holding an account at all.
/// </summary>
/// <remarks>
/// Two depths: the log's newest login-state transition, and config's lastKnownAccountUuid
/// for a profile whose log found nothing to say.
/// </remarks>
public static class ProfileSignIn
{
    /// <summary>
    /// Whether the profile is signed in now, by its log, falling back to config.json when the
    /// log has nothing to settle this by.
    /// </summary>
    /// <remarks>
    /// The reading itself is <see cref="SignIn"/>'s — one parser of the one log.
    /// </remarks>
    public static bool IsSignedInNow(string dataDirectory)
        => SignIn.SignedInNow(dataDirectory) ?? IsSignedIn(dataDirectory);

    public static bool IsSignedIn(string dataDirectory)
    {
        try
        {
            using var stream = new FileStream(
                Path.Combine(dataDirectory, "config.json"),
                FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using JsonDocument doc = JsonDocument.Parse(stream);
            // Only a non-empty string value counts; a missing key, null, number or non-object root
            // reads as signed out.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("lastKnownAccountUuid", out JsonElement uuid)
                && uuid.ValueKind == JsonValueKind.String
                && uuid.GetString()!.Length > 0;
        }
        catch (Exception)
        {
            // A missing, locked or malformed config.json is treated as signed out rather than
            // failing the caller.
            return false;
        }
    }
}
