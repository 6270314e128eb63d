/*
 * Turns the usage endpoint's JSON into usage windows and an optional plan name. Parse reads the
 * primary and secondary windows under rate_limit, classifies each by its length, and sets a reset
 * time from an absolute timestamp or an offset from the caller's now. Malformed JSON, a non-object
 * root, or a reply with no usable window all raise UnrecognizedException.
 */
using System.Text.Json;

namespace SessionsPro.Core.Usage;

/// <summary>
/// The wire format of `GET chatgpt.com/backend-api/wham/usage`.
/// This endpoint is not public and carries no stability promise.
///
/// Anything this build does not recognise comes back as <see cref="UnrecognizedException"/> so the
/// provider can say so and keep polling.
/// </summary>
public static class CodexUsageParser
{
    public sealed class UnrecognizedException : Exception
    {
        public UnrecognizedException() : base("Not a usage answer.") { }
    }

    /// <returns>Parsed buckets plus the plan name when the answer carries one.</returns>
    public static (List<UsageWindow> Windows, string? PlanName) Parse(string json, DateTimeOffset now)
    {
        JsonElement root;
        // Malformed text becomes UnrecognizedException, so callers catch one exception type.
        try { root = JsonDocument.Parse(json).RootElement; }
        catch (JsonException) { throw new UnrecognizedException(); }
        if (root.ValueKind != JsonValueKind.Object) throw new UnrecognizedException();

        var windows = new List<UsageWindow>();
        if (root.TryGetProperty("rate_limit", out var rate) && rate.ValueKind == JsonValueKind.Object)
        {
            foreach (var (field, fallbackSeconds) in new[]
                     {
                         ("primary_window", 5 * 3600),
                         ("secondary_window", 7 * 24 * 3600),
                     })
            {
                if (!rate.TryGetProperty(field, out var w) || w.ValueKind != JsonValueKind.Object) continue;
                if (Number(w, "used_percent") is not { } used) continue;

                // When limit_window_seconds is missing, primary assumes 18000 s (5 h) and
                // secondary 604800 s (7 days); exactly 86400 s still counts as Session.
                var horizon = Number(w, "limit_window_seconds") ?? fallbackSeconds;
                var kind = horizon <= 86_400 ? UsageWindowKind.Session : UsageWindowKind.Weekly;
                // Only the first window of each kind is kept, so two day-long windows keep just
                // the primary.
                if (windows.Any(x => x.Kind == kind)) continue;

                DateTimeOffset? resetsAt = null;
                // reset_at, a Unix time in seconds, wins over reset_after_seconds and is truncated
                // to whole seconds.
                if (Number(w, "reset_at") is { } at)
                    resetsAt = DateTimeOffset.FromUnixTimeSeconds((long)at);
                else if (Number(w, "reset_after_seconds") is { } after)
                    resetsAt = now.AddSeconds(after);

                windows.Add(new UsageWindow(kind, used, resetsAt, null, TimeSpan.FromSeconds(horizon)));
            }
        }
        if (windows.Count == 0) throw new UnrecognizedException();
        windows.Sort((a, b) => a.Kind.CompareTo(b.Kind));

        string? plan = null;
        // "plus" becomes "Plus"; a one-letter name such as "x" becomes "X".
        if (root.TryGetProperty("plan_type", out var p) && p.ValueKind == JsonValueKind.String
            && p.GetString() is { Length: > 0 } raw)
            plan = char.ToUpperInvariant(raw[0]) + raw[1..];
        return (windows, plan);
    }

    /// <summary>
    /// Null for a missing field or a non-number, such as a quoted "42".
    /// </summary>
    private static double? Number(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
}
