using System;
using System.Collections.Generic;

namespace SessionsPro.Core.Usage;

/// <summary>Display formatting for usage figures, shared by every surface.</summary>
public static class UsageFormat
{
    public static string Countdown(DateTimeOffset date, DateTimeOffset now)
    {
        // Whole minutes, rounded up and floored at zero; e.g. 124.2 minutes gives 125, shown as
        // "2h 5m".
        var minutes = Math.Max((int)Math.Ceiling((date - now).TotalMinutes), 0);
        if (minutes < 60)
        {
            return $"{minutes} min";
        }
        var hours = minutes / 60;
        if (hours < 24)
        {
            // Days view drops leftover minutes: 1,530 minutes is 25 hours, shown as "1d 1h".
            return minutes % 60 == 0 ? $"{hours}h" : $"{hours}h {minutes % 60}m";
        }
        var days = hours / 24;
        return hours % 24 == 0 ? $"{days}d" : $"{days}d {hours % 24}h";
    }

    /// <summary>
    /// Away-from-zero rounding makes 74.5 show as 75% instead of banker's 74%.
    /// </summary>
    public static string Percent(double value) => $"{(int)Math.Round(value, MidpointRounding.AwayFromZero)}%";

    public static string Age(DateTimeOffset date, DateTimeOffset now)
    {
        // Truncates toward zero, so a date in the future also reads "updated just now".
        var minutes = (int)(now - date).TotalMinutes;
        if (minutes < 1)
        {
            return "updated just now";
        }
        return minutes < 60 ? $"updated {minutes} min ago" : $"updated {minutes / 60}h ago";
    }

    /// <summary>
    /// The meter line: the usage numbers, with their age appended when the
    /// status is not OK but windows remain, e.g. "Week 74% · updated 1 min
    /// ago", or the status message when none remain. Locked reads as
    /// "Locked". Null when there is no snapshot to show.
    /// </summary>
    public static string? Line(UsageSnapshot? snapshot, bool locked, DateTimeOffset now)
    {
        if (locked)
        {
            return "Locked";
        }
        if (snapshot is null)
        {
            return null;
        }
        // OK status shows numbers only; a failed fetch that still has windows shows them with
        // their age so stale figures are marked.
        return snapshot.Status.Kind switch
        {
            UsageStatusKind.Ok => Numbers(snapshot, now),
            _ when snapshot.Windows.Count > 0 => $"{Numbers(snapshot, now)} · {Age(snapshot.FetchedAt, now)}",
            _ => snapshot.Status.Message,
        };
    }

    /// <summary>
    /// What the meter surfaces show: the session as a used percentage with
    /// its reset countdown, then the weekly window under its own title
    /// ("This week" shortened to "Week"), e.g.
    /// "Session 47% · resets 2h 4m · Week 74%".
    /// </summary>
    public static string Numbers(UsageSnapshot snapshot, DateTimeOffset now)
    {
        var parts = new List<string>();
        if (snapshot.Session is { } session)
        {
            var text = $"Session {Percent(session.UsedPercent)}";
            if (session.ResetsAt is { } date)
            {
                text += $" · resets {Countdown(date, now)}";
            }
            parts.Add(text);
        }
        if (snapshot.Weekly is { } weekly)
        {
            // Any weekly title other than "This week" is shown unchanged.
            parts.Add($"{(weekly.Title == "This week" ? "Week" : weekly.Title)} {Percent(weekly.UsedPercent)}");
        }

        return string.Join(" · ", parts);
    }
}
