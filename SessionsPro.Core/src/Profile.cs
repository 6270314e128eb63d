using System.Text.Json.Serialization;

namespace SessionsPro.Core;

/// <summary>
/// One account's own copy of Claude: a name, a badge colour and the data folder its Claude runs on.
/// Mutable, because the windows change a loaded profile in place and save the list back.
/// </summary>
public sealed class Profile
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string DataDirectory { get; set; } = "";
    public bool IsPrimary { get; set; }
    public ProfileColor Color { get; set; }
    /// <summary>When the profile was made; meter-only mode falls back to the earliest one.</summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>The profile's own Codex home, for the private sign-in and ChatGPT launches.</summary>
    public string CodexHome { get; set; } = "";

    /// <summary>The name as shown, never blank, so every window and log line has something to say.</summary>
    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? "Profile" : Name.Trim();

    /// <summary>The badge letter: the first letter or digit of the shown name (else its first character), upper case.</summary>
    [JsonIgnore]
    public string Letter =>
        char.ToUpperInvariant(DisplayName.FirstOrDefault(char.IsLetterOrDigit, DisplayName[0])).ToString();

    /// <summary>
    /// A folder name for <paramref name="name"/>: the characters a Windows file name can't hold become
    /// '_', the ends are trimmed, and an empty result becomes "Profile". Anything else is left to the OS.
    /// </summary>
    public static string SafeFolderName(string name)
    {
        // Spelled out rather than Path.GetInvalidFileNameChars, which names far fewer off Windows.
        var chars = (name ?? "").Select(c => c < 32 || "<>:\"/\\|?*".Contains(c) ? '_' : c).ToArray();
        var safe = new string(chars).Trim();
        return safe.Length == 0 ? "Profile" : safe;
    }
}
