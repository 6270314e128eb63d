/*
 * Works out which usage-threshold notifications a snapshot should raise, and remembers which ones
 * have already fired. Check runs only on an OK snapshot. For each of its session and weekly
 * windows, it takes the highest threshold crossed and builds a key from the profile, the window,
 * the reset period and the threshold. FiredKeys is the shared state that all the methods read or
 * change, and it can be seeded through the constructor. Prune and Forget remove old entries from
 * it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SessionsPro.Core.Usage;

/// <summary>
/// Decides which notifications a profile's current snapshot warrants. Pure
/// decision state, so the thresholds and the once-per-window de-duplication
/// are testable without a snapshot store or a toast API.
/// </summary>
public sealed class UsageAlerts(
    IEnumerable<int>? thresholds = null,
    IEnumerable<string>? firedKeys = null)
{
    /// <summary>
    /// The thresholds are sorted ascending so that crossed[^1] is always the highest one crossed.
    /// </summary>
    public List<int> Thresholds { get; set; } = (thresholds ?? [80, 95]).OrderBy(t => t).ToList();
    public HashSet<string> FiredKeys { get; } = [.. firedKeys ?? []];

    public sealed record Alert(
        Guid ProfileId,
        UsageWindowKind Kind,
        int Threshold,
        string Title,
        string Body);

    public List<Alert> Check(
        UsageSnapshot snapshot,
        string profileName,
        bool enabled,
        (string Name, double Remaining)? otherBest,
        DateTimeOffset now,
        TimeZoneInfo? zone = null)
    {
        var alerts = new List<Alert>();
        if (!enabled || snapshot.Status.Kind != UsageStatusKind.Ok)
        {
            return alerts;
        }
        foreach (var window in new[] { snapshot.Session, snapshot.Weekly })
        {
            if (window is null)
            {
                continue;
            }
            // For example, 96% used with thresholds [80, 95] crosses both, and 95 is the one
            // reported.
            var crossed = Thresholds.Where(t => window.UsedPercent >= t).ToList();
            if (crossed.Count == 0)
            {
                continue;
            }
            var threshold = crossed[^1];
            // A window without a reset time falls back to a local calendar-date key, so it
            // de-duplicates once per day.
            var resetKey = ResetKey(window.ResetsAt, now, zone ?? TimeZoneInfo.Local);
            string Key(int t) => $"{snapshot.ProfileId:D}|{window.Key}|{resetKey}|{t}";
            if (FiredKeys.Contains(Key(threshold)))
            {
                continue;
            }
            // All crossed thresholds are recorded, not just the highest, so a lower threshold
            // can't raise its own alert later in the same reset period.
            foreach (var t in crossed)
            {
                FiredKeys.Add(Key(t));
            }
            alerts.Add(new Alert(
                snapshot.ProfileId,
                window.Kind,
                threshold,
                $"{profileName}: {UsageFormat.Percent(window.UsedPercent)} used",
                Body(profileName, window, otherBest, now)));
        }
        return alerts;
    }

    public void Prune(DateTimeOffset now)
    {
        static bool Stale(string key, DateTimeOffset now)
        {
            var parts = key.Split('|');
            // Only keys whose reset part parses as Unix seconds are eligible, so date-based keys
            // are never pruned here.
            return parts.Length == 4 &&
                   long.TryParse(parts[2], out var reset) &&
                   DateTimeOffset.FromUnixTimeSeconds(reset) <= now.AddDays(-1);
        }
        FiredKeys.RemoveWhere(key => Stale(key, now));
    }

    /// <summary>
    /// Keys are matched by profile-id prefix, because every key starts with the "D"-formatted id.
    /// </summary>
    public void Forget(Guid profileId) =>
        FiredKeys.RemoveWhere(k => k.StartsWith(profileId.ToString("D"), StringComparison.Ordinal));

    internal static string ResetKey(DateTimeOffset? resetsAt, DateTimeOffset now, TimeZoneInfo zone) =>
        resetsAt is { } reset
            ? reset.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture)
            : TimeZoneInfo.ConvertTime(now, zone).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    internal static string Body(
        string profileName,
        UsageWindow window,
        (string Name, double Remaining)? otherBest,
        DateTimeOffset now)
    {
        var windowName = window.Kind == UsageWindowKind.Session ? "session" : "weekly";
        var body = $"{profileName} has used {UsageFormat.Percent(window.UsedPercent)} of its {windowName} limit.";
        if (window.ResetsAt is { } date)
        {
            body += $" Resets in {UsageFormat.Countdown(date, now)}.";
        }
        if (otherBest is { } other)
        {
            body += $" {other.Name} has {UsageFormat.Percent(other.Remaining)} left.";
        }
        return body;
    }
}
