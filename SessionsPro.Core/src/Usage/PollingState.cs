using System;

namespace SessionsPro.Core.Usage;

/// <summary>
/// Decides when a usage poll is due and how failures back off, as a pure state
/// machine so the policy can be tested without a clock or a network.
/// </summary>
public sealed class PollingState
{
    public enum Trigger
    {
        /// <summary>The automatic loop.</summary>
        Scheduled,
        /// <summary>An explicit refresh; ignores the scheduled interval.</summary>
        Manual,
        /// <summary>Fetch now even after failures; bypasses the backoff floor.</summary>
        Forced,
    }

    /// <summary>How often the endpoint is polled while a terminal is open, so
    /// the session countdown reaches zero without waiting for a resume.</summary>
    public static readonly TimeSpan OpenInterval = TimeSpan.FromSeconds(60);

    /// <summary>How often the endpoint is polled with no terminal open.</summary>
    public static readonly TimeSpan ClosedInterval = TimeSpan.FromMinutes(5);

    /// <summary>Minimum wait after a 429 regardless of the backoff curve, which
    /// would otherwise retry as soon as two minutes in and deepen the limit.</summary>
    public static readonly TimeSpan MinimumRetryAfter = TimeSpan.FromMinutes(5);

    public bool Running { get; private set; }
    public DateTimeOffset? LastStart { get; private set; }
    public int Failures { get; private set; }
    public DateTimeOffset? LastFailure { get; private set; }
    public DateTimeOffset? RetryAfterUntil { get; private set; }

    /// <summary>Cooldown after N failures: 2 minutes doubled per consecutive
    /// failure, capped at 30.</summary>
    public static TimeSpan Backoff(int failures) => failures <= 0
        ? TimeSpan.Zero
        : TimeSpan.FromMinutes(Math.Min(
            2.0 * Math.Pow(2.0, failures - 1),
            TimeSpan.FromMinutes(30).TotalMinutes));

    /// <summary>
    /// Check order sets precedence: Running blocks everything, Manual ignores the retry-after
    /// window and backoff, Forced honours retry-after but skips backoff, Scheduled obeys all.
    /// </summary>
    public bool IsDue(DateTimeOffset now, bool meterOpen, Trigger trigger)
    {
        if (Running)
        {
            return false;
        }
        if (trigger == Trigger.Manual)
        {
            return true;
        }
        if (RetryAfterUntil is { } until && now < until)
        {
            return false;
        }
        if (trigger == Trigger.Forced)
        {
            return true;
        }
        // Backoff counts from the last failure, not the last start; e.g. after 3 failures the wait
        // is 8 minutes.
        if (LastFailure is { } failedAt && Failures > 0 && now - failedAt < Backoff(Failures))
        {
            return false;
        }
        // No previous start means the first scheduled poll is due at once.
        return LastStart is not { } started || now - started >= (meterOpen ? OpenInterval : ClosedInterval);
    }

    public void Started(DateTimeOffset now)
    {
        Running = true;
        LastStart = now;
    }

    /// <summary>
    /// Every Started call must be paired with Finished, or Running stays true and IsDue never
    /// returns true again.
    /// </summary>
    public void Finished(DateTimeOffset now, bool allFailed, TimeSpan? retryAfter = null)
    {
        Running = false;
        if (allFailed)
        {
            Failures++;
            LastFailure = now;
        }
        else
        {
            // Any partial success clears the failure streak, so backoff applies only when every
            // fetch failed.
            Failures = 0;
            LastFailure = null;
        }
        if (retryAfter is { } wait)
        {
            // RetryAfterUntil is never cleared here or by ResetBackoff; a later call without
            // retryAfter leaves the old deadline in place until it passes.
            RetryAfterUntil = now + (wait > MinimumRetryAfter ? wait : MinimumRetryAfter);
        }
    }

    /// <summary>Re-enable polling, as the manual reset does for consent errors.</summary>
    public void ResetBackoff()
    {
        // Leaves RetryAfterUntil alone, so a rate-limit wait still blocks Forced and Scheduled
        // polls.
        Failures = 0;
        LastFailure = null;
    }
}
