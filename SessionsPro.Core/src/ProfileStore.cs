using System.Text.Json;
using System.Text.Json.Serialization;

namespace SessionsPro.Core;

/// <summary>
/// The saved profile list. Every save keeps the previous good list as a backup beside it, so a
/// list that can't be read is restored from that backup rather than losing every profile.
/// </summary>
public sealed class ProfileStore(string path)
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private string BackupFile => path + ".bak";

    /// <summary>What happened to an unreadable list, until <see cref="DismissNotice"/>; null when nothing did.</summary>
    public string? Notice { get; private set; }

    public void DismissNotice() => Notice = null;

    /// <summary>A fresh list on every call, since callers change it and save it back; no file is no profiles.</summary>
    public List<Profile> Load()
    {
        if (!File.Exists(path)) return [];
        if (Parse(File.ReadAllText(path)) is { } profiles) return profiles;

        // Unreadable: the backup comes back in its place, or the broken file is set aside.
        if (File.Exists(BackupFile) && Parse(File.ReadAllText(BackupFile)) is { } backup)
        {
            File.Copy(BackupFile, path, overwrite: true);
            Notice = "The profile list was damaged and has been restored from its last backup.";
            return backup;
        }
        var aside = path + ".broken-" + DateTime.Now.ToString("yyyyMMddHHmmss");
        File.Move(path, aside, overwrite: true);
        Notice = $"The profile list couldn’t be read and was set aside as {Path.GetFileName(aside)}. "
               + "Your profile folders are unchanged.";
        return [];
    }

    /// <summary>Saves the list; throws IOException or UnauthorizedAccessException when it can't.</summary>
    public void Save(List<Profile> profiles)
    {
        // Only a list that still reads becomes the backup, so a broken file never replaces a good one.
        if (File.Exists(path) && Parse(File.ReadAllText(path)) is not null)
            File.Copy(path, BackupFile, overwrite: true);
        AtomicFile.WriteAllText(path, JsonSerializer.Serialize(profiles, Json));
    }

    private static List<Profile>? Parse(string text)
    {
        try { return JsonSerializer.Deserialize<List<Profile>>(text, Json); }
        catch (JsonException) { return null; }
    }
}
