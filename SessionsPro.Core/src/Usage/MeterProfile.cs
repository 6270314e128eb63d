using System;
using System.Collections.Generic;
using System.Linq;

namespace SessionsPro.Core.Usage;

/// <summary>Which profile the tray should meter. Pure decisions, so the
/// preference to UI wiring lives here as well as in any test suite.</summary>
public static class MeterProfile
{
    /// <summary>
    /// Metered profile for the tray, or null to show a neutral icon.
    /// The active profile wins if still connected. Otherwise prefer the first
    /// connected profile with a live process: the dedicated meter profile
    /// typically sits idle while other profiles hold the connected sessions.
    /// With no runner, a single connected profile is metered; otherwise stay
    /// neutral.
    /// </summary>
    public static Guid? Tray(
        Guid? active,
        IReadOnlyCollection<Guid> running,
        IReadOnlyList<Guid> all)
    {
        // The active profile counts as connected only while it is still listed in all; a stale id
        // falls through to the running check.
        if (active is { } a && all.Contains(a))
        {
            return a;
        }

        // Iterates all, not running, so ties resolve by the caller's profile order rather than
        // process order.
        foreach (var p in all)
        {
            if (running.Contains(p))
            {
                return p;
            }
        }

        // Neutral when nothing runs and there are zero or several candidates, since no single
        // choice is implied.
        return all.Count == 1 ? all[0] : null;
    }

    /// <summary>
    /// Metered profile for meter-only mode, or null to stay neutral.
    /// The saved choice wins while it has a credential. Otherwise fall back
    /// to the active profile, then the earliest created credentialled
    /// one — a fallback only, because meter-only mode exists for users who
    /// keep a profile that never runs, so a running process must not
    /// impersonate a configured choice.
    /// </summary>
    public static Guid? MeterOnly(
        Guid? saved,
        Guid? active,
        IReadOnlyList<(Guid Id, DateTimeOffset CreatedAt)> profiles)
    {
        // A saved id missing from profiles has lost its credential, so it is ignored rather than
        // returned.
        if (saved is { } s && profiles.Any(p => p.Id == s))
        {
            return s;
        }

        if (active is { } a && profiles.Any(p => p.Id == a))
        {
            return a;
        }

        // MinBy throws on an empty sequence, hence the explicit count check.
        return profiles.Count == 0
            ? null
            : profiles.MinBy(p => p.CreatedAt).Id;
    }
}
