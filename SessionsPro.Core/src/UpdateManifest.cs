using System.Text.Json.Serialization;

namespace SessionsPro.Core;

/// <summary>
/// What an update manifest says: the latest version, where its installer is, the
/// installer's length and signature, and the release notes.
/// </summary>
public sealed record UpdateManifest(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("length")] long Length,
    [property: JsonPropertyName("edSignature")] string EdSignature,
    [property: JsonPropertyName("notes")] string Notes);
