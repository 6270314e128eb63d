using System.Globalization;
using System.Text.Json;

namespace SessionsPro.Core.Usage;

/// <summary>
/// The wire format of `GET api.anthropic.com/api/oauth/usage`, the limits Claude Code shows.
/// This endpoint is not public and carries no stability promise.
///
/// Anything this build does not recognise comes back as <see cref="UnrecognizedException"/> so the
/// provider can say so and keep polling.
/// </summary>
public static class ClaudeUsageParser
{
    /// <summary>Raised for every shape the parser rejects, including malformed JSON.</summary>
    public sealed class UnrecognizedException : Exception
    {
        public UnrecognizedException() : base("Not a usage answer.") { }
    }

    /// <returns>The session and weekly windows, session first.</returns>
    public static List<UsageWindow> Parse(string json)
    {
        JsonElement root;
        try { root = JsonDocument.Parse(json).RootElement; }
        catch (JsonException) { throw new UnrecognizedException(); }
        if (root.ValueKind != JsonValueKind.Object) throw new UnrecognizedException();

        var windows = new List<UsageWindow>();
        foreach (var (field, kind, length) in new[]
                 {
                     ("five_hour", UsageWindowKind.Session, TimeSpan.FromHours(5)),
                     ("seven_day", UsageWindowKind.Weekly, TimeSpan.FromDays(7)),
                 })
        {
            // A window that is missing, or has no numeric utilization, is skipped rather than shown as zero.
            if (!root.TryGetProperty(field, out var w) || w.ValueKind != JsonValueKind.Object
                || !w.TryGetProperty("utilization", out var used) || used.ValueKind != JsonValueKind.Number) continue;

            // resets_at is null until the window has started; an unreadable date is treated the same.
            DateTimeOffset? resetsAt = w.TryGetProperty("resets_at", out var r) && r.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(r.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
                ? at : null;
            windows.Add(new UsageWindow(kind, used.GetDouble(), resetsAt, null, length));
        }
        // An answer with no usable window counts as unrecognised, not as zero usage.
        if (windows.Count == 0) throw new UnrecognizedException();
        return windows;
    }
}
