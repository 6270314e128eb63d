using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace SessionsPro.Core;

/// <summary>
/// Records which profile the existing Claude data were migrated into, so the migration isn’t
/// offered again. Best-effort: an unreadable or absent record means no claim.
/// </summary>
public static class ImportRecord
{
    public const string FileName = "imported.json";

    /// <summary>The record lives next to the profile's data folder.</summary>
    public static string PathFor(Profile profile) => Path.Combine(Path.GetDirectoryName(profile.DataDirectory) ?? "", FileName);

    /// <summary>Whether the profile has a data folder and a record next to it.</summary>
    public static bool Exists(Profile profile) => !string.IsNullOrEmpty(profile.DataDirectory) && File.Exists(PathFor(profile));

    /// <summary>Writes the record with the current time and the source folder.</summary>
    public static void Write(Profile profile, string source)
        => File.WriteAllText(PathFor(profile), JsonSerializer.Serialize(new { date = DateTimeOffset.UtcNow, source }));

    /// <summary>The profile whose data these are, if recorded.</summary>
    public static Profile ImportedInto(System.Collections.Generic.IEnumerable<Profile> profiles)
        => profiles.FirstOrDefault(Exists);

    /// <summary>
    /// Should the app offer the migration: Claude has data to copy and no profile
    /// already holds them.
    /// </summary>
    public static bool ShouldOffer(bool sourceHasData, System.Collections.Generic.IEnumerable<Profile> profiles)
        => sourceHasData && ImportedInto(profiles) is null;
}
