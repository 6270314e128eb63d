using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SessionsPro.Core;

/// <summary>The desktop entitlement's files: key and token, evaluation start, close countdown and clock watermarks.</summary>
/// <remarks>
/// The evaluation start is a small record of Unix seconds beside the key and token. Once it
/// exists the recorded start never moves forward. The close deadline is a second record of
/// Unix seconds, created once and capped at one countdown length from now. Every relaunch can
/// independently calculate the same remaining time from these records, so neither boundary
/// needs a writer or a timer. Time watermarks make a clock set backward measure as expired.
/// </remarks>
public sealed class LicenseState(string folder)
{
    private readonly string _folder = folder;

    public string LicenseFile => Path.Combine(_folder, "license.json");
    public string EvaluationFile => Path.Combine(_folder, "evaluation-started");
    public string CloseDeadlineFile => Path.Combine(_folder, "close-deadline");
    public string LatestTimeFile => Path.Combine(_folder, "evaluation-seen");
    public string ServerTimeFile => Path.Combine(_folder, "evaluation-server-time");
    public string CloseHoldsFile => Path.Combine(_folder, "close-holds");

    public Stored? Read()
    {
        try
        {
            if (!File.Exists(LicenseFile))
                return null;
            Stored? stored =
                JsonSerializer.Deserialize<Stored>(File.ReadAllText(LicenseFile));
            // A record with an empty key or token counts as absent, the same as a missing or
            // unparsable file.
            return stored is { Key.Length: > 0, Token.Length: > 0 } ? stored : null;
        }
        catch (Exception error) when (error is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void Write(Stored stored) =>
        AtomicFile.WriteAllText(LicenseFile, JsonSerializer.Serialize(stored));

    /// <summary>Remove a key and token only after the caller has confirmed the exact pair.</summary>
    public void Remove()
    {
        if (File.Exists(LicenseFile))
            File.Delete(LicenseFile);
    }
    /// <summary>
    /// Write only while the stored pair still equals the expected one, compared value-for-value,
    /// and change nothing on a mismatch. Null removes the file.
    /// </summary>
    public bool ReplaceIfUnchanged(Stored? expected, Stored? replacement)
    {
        // Records compare by value, and a missing file reads as null, so null expected matches
        // only when no valid pair is stored.
        if (Read() != expected)
            return false;
        // A null replacement deletes the file instead of writing an empty pair.
        if (replacement is null)
            Remove();
        else
            Write(replacement);
        return true;
    }
    // MARK: Evaluation start.
    /// <summary>When the trial began, or null before it has begun.</summary>
    public DateTimeOffset? EvaluationStart()
    {
        try
        {
            // A missing or non-numeric record means the trial has not begun.
            if (!File.Exists(EvaluationFile)
                || !long.TryParse(File.ReadAllText(EvaluationFile).Trim(), out long seconds))
                return null;
            // An out-of-range start reads as the Unix epoch, so the trial measures as having begun
            // long ago rather than as not started.
            return LicenseVerifier.InUnixRange(seconds)
                ? DateTimeOffset.FromUnixTimeSeconds(seconds)
                : DateTimeOffset.UnixEpoch;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Start the evaluation at the first launch that has no recorded start. Never moves it.</summary>
    public DateTimeOffset StartEvaluationIfNeeded(
        DateTimeOffset? now = null)
    {
        DateTimeOffset? existing = EvaluationStart();
        // An existing start is returned unchanged; the clock is not consulted.
        if (existing is { } started)
            return started;
        DateTimeOffset clock = now ?? DateTimeOffset.UtcNow;
        // Whole seconds, so what is written is what reads back.
        DateTimeOffset start = DateTimeOffset.FromUnixTimeSeconds(clock.ToUnixTimeSeconds());
        Directory.CreateDirectory(_folder);
        try
        {
            using FileStream stream = new(EvaluationFile, FileMode.CreateNew, FileAccess.Write);
            stream.Write(Encoding.UTF8.GetBytes(start.ToUnixTimeSeconds().ToString()));
            return start;
        }
        catch (IOException)
        {
            // The start record already exists. A faster racing launch won. Our clock may report a
            // later second; the recorded instant still decides. Exact same-second racers share
            // one value too.
            return EvaluationStart() ?? start;
        }
    }

    /// <summary>Adopt an earlier start a new key grants. A later grant never restarts — the watermark.</summary>
    public void AdoptEarlierEvaluationStart(DateTimeOffset date)
    {
        var existing = EvaluationStart();
        // An equal or later grant leaves the recorded start alone; only an earlier one replaces
        // it.
        if (existing is { } recorded && recorded <= date)
            return;
        // Overwritten atomically rather than created, because an existing later start must be
        // replaced.
        AtomicFile.WriteAllText(EvaluationFile, date.ToUnixTimeSeconds().ToString());
    }
    // MARK: Close countdown.
    /// <summary>
    /// The current close deadline, or null before processing has stopped. Unreadable records
    /// read as null; out-of-range values read as the Unix epoch.
    /// </summary>
    public DateTimeOffset? CloseDeadline(DateTimeOffset? now = null)
    {
        DateTimeOffset clock = now ?? DateTimeOffset.UtcNow;

        long seconds;
        try
        {
            // A missing or non-numeric deadline means the countdown has not started.
            if (!File.Exists(CloseDeadlineFile)
                || !long.TryParse(File.ReadAllText(CloseDeadlineFile).Trim(), out seconds))
                return null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        // An unreasonable future value is not a valid countdown.
        DateTimeOffset deadline = LicenseVerifier.InUnixRange(seconds)
            ? DateTimeOffset.FromUnixTimeSeconds(seconds)
            : DateTimeOffset.UnixEpoch;
        // Past deadlines pass this test too (the difference is negative), so a countdown that has
        // run out is returned as is. An out-of-range record reads as the epoch and so counts as
        // already over.
        if (deadline - clock <= LicenseVerifier.CloseCountdownLength)
            return deadline;

        // A deadline further out than one countdown is capped to one countdown from now.
        DateTimeOffset boundedDeadline = clock + LicenseVerifier.CloseCountdownLength;
        // The capped value is written back so later reads and relaunches agree on the same
        // boundary instead of recapping from a moving clock.
        SetCloseDeadline(boundedDeadline);
        return boundedDeadline;
    }

    /// <summary>
    /// Return the countdown's single terminal boundary, creating it one countdown length from
    /// now if none exists yet.
    /// </summary>
    public (DateTimeOffset Deadline, bool Started) StartCloseCountdownIfNeeded(
        DateTimeOffset? now = null)
    {
        DateTimeOffset clock = now ?? DateTimeOffset.UtcNow;

        if (CloseDeadline(clock) is { } boundary)
            return (boundary, false);

        // Truncated to whole seconds so the value returned equals what a later read parses back
        // from the file.
        DateTimeOffset deadline =
            DateTimeOffset.FromUnixTimeSeconds((clock + LicenseVerifier.CloseCountdownLength).ToUnixTimeSeconds());
        Directory.CreateDirectory(_folder);
        try
        {
            using FileStream stream = new(CloseDeadlineFile, FileMode.CreateNew, FileAccess.Write);
            stream.Write(Encoding.UTF8.GetBytes(deadline.ToUnixTimeSeconds().ToString()));
            return (deadline, true);
        }
        catch (IOException)
        {
            // Another launch created the record between our check and our create; its value wins.
            // Fall back to ours only if that record is unreadable.
            return (CloseDeadline(clock) ?? deadline, false);
        }
    }

    /// <summary>Remaining close countdown, starting it if needed. Returns zero when the clock was set back.</summary>
    public TimeSpan CloseCountdownRemaining(DateTimeOffset? now = null)
    {
        // A set-back clock gives zero remaining without creating a deadline.
        if (MeasuringTime(now ?? DateTimeOffset.UtcNow) is not { } clock)
            return TimeSpan.Zero;
        TimeSpan remaining = StartCloseCountdownIfNeeded(clock).Deadline - clock;
        // A passed deadline reports zero, never a negative span.
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }
    // MARK: Clock-safe timing.
    /// <summary>The latest instant the machine has ever presented to this app, or null.</summary>
    public DateTimeOffset? LatestTimeSeen()
    {
        try
        {
            if (!File.Exists(LatestTimeFile)
                || !long.TryParse(File.ReadAllText(LatestTimeFile).Trim(), out long seconds))
                return null;
            // An out-of-range watermark reads as no watermark at all, unlike the start and
            // deadline records, which read as the epoch.
            return LicenseVerifier.InUnixRange(seconds)
                ? DateTimeOffset.FromUnixTimeSeconds(seconds)
                : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Record the machine's time as presented, but never lower the watermark.</summary>
    public void NoteTimeSeen(DateTimeOffset at)
    {
        // Equal or later watermarks are kept, so the value only ever rises.
        if (LatestTimeSeen() is { } latest && latest >= at)
            return;
        try
        {
            // The write replaces the whole file, so a reader sees either the old or the new value.
            AtomicFile.WriteAllText(LatestTimeFile, at.ToUnixTimeSeconds().ToString());
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Lost watermark costs less than crashing.
        }
    }

    /// <summary>The latest instant a key server has attested, or null.</summary>
    public DateTimeOffset? LatestServerTime()
    {
        try
        {
            if (!File.Exists(ServerTimeFile)
                || !long.TryParse(File.ReadAllText(ServerTimeFile).Trim(), out long seconds))
                return null;
            // Out-of-range server times are ignored, the same as the local watermark.
            return LicenseVerifier.InUnixRange(seconds)
                ? DateTimeOffset.FromUnixTimeSeconds(seconds)
                : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Record the latest key-server attestation (monotonic; pure-guard watermark, not access time).</summary>
    public void NoteServerTime(DateTimeOffset at)
    {
        // Monotonic like the local watermark; an older attestation is dropped.
        if (LatestServerTime() is { } latest && latest >= at)
            return;
        try
        {
            AtomicFile.WriteAllText(ServerTimeFile, at.ToUnixTimeSeconds().ToString());
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Conservative measurement time: the larger of persisted watermark, current clock, and any
    /// server time. A large backward rollback returns null, which callers treat as expired.
    /// </summary>
    public DateTimeOffset? MeasuringTime(DateTimeOffset now)
    {
        DateTimeOffset? latest = LatestTimeSeen();
        // A clock more than the tolerance behind the watermark is treated as set back. Null here
        // makes callers report expired or zero time left.
        if (latest is { } seen && now - seen < -LicenseVerifier.ClockSetBackTolerance)
            return null;

        // The watermark is written at most about every thirty seconds. With a watermark of 1000
        // seconds, a now of 1020 writes nothing and a now of 1030 writes 1030. A missing watermark
        // is always written.
        if (latest is not { } clock || now - clock >= TimeSpan.FromSeconds(30))
            NoteTimeSeen(now); // Refresh the watermark once it is at least thirty seconds behind.

        // The result is the largest of now, the stored watermark and the server time, so neither a
        // slow clock nor a small set-back within tolerance shortens measured use.
        DateTimeOffset result = now;
        if (latest is { } seenWatermark && seenWatermark > result)
            result = seenWatermark;
        if (LatestServerTime() is { } server && server > result)
            result = server;
        return result;
    }

    public CloseHolds ReadCloseHolds()
    {
        try
        {
            if (!File.Exists(CloseHoldsFile))
                return new CloseHolds(0, 0);
            // A file holding JSON null deserializes to null and is read as no holds.
            return JsonSerializer.Deserialize<CloseHolds>(File.ReadAllText(CloseHoldsFile))
                   ?? new CloseHolds(0, 0);
        }
        catch (Exception error) when (error is JsonException or IOException or UnauthorizedAccessException)
        {
            // Unreadable hold records also read as zero holds rather than failing the caller.
            return new CloseHolds(0, 0);
        }
    }

    public void SaveCloseHolds(CloseHolds holds)
    {
        try
        {
            AtomicFile.WriteAllText(CloseHoldsFile, JsonSerializer.Serialize(holds));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Set the close deadline, rounding up to whole seconds (no early edge). Latest writer wins.
    /// </summary>
    public void SetCloseDeadline(DateTimeOffset deadline)
    {
        try
        {
            // Rounds up so the stored deadline is never earlier than asked. 1500 ms becomes 2
            // seconds, and 2000 ms stays 2.
            AtomicFile.WriteAllText(CloseDeadlineFile,
                ((long)Math.Ceiling(deadline.ToUnixTimeMilliseconds() / 1000.0)).ToString());
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Remove the close-deadline and hold records.</summary>
    public void ClearCloseDeadline()
    {
        try
        {
            if (File.Exists(CloseDeadlineFile))
                File.Delete(CloseDeadlineFile);
            if (File.Exists(CloseHoldsFile))
                File.Delete(CloseHoldsFile);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }
    // MARK: Access.
    /// <summary>
    /// The single answer the interface shows and every workspace asks. A valid seat, an unstarted
    /// evaluation, a set-back clock, and the remaining evaluation time are checked in that order.
    /// </summary>
    public Access Access(
        string deviceId, DateTimeOffset? now = null, IReadOnlyDictionary<string, string>? keys = null)
    {
        DateTimeOffset clock = now ?? DateTimeOffset.UtcNow;
        // Verified at the clock minus the grace period, so a token that expired less than the
        // grace ago still counts as licensed.
        if (Read() is { } stored
            && LicenseVerifier.Verify(
                stored.Token,
                deviceId,
                clock - LicenseVerifier.ExpiryGrace,
                keys) is { } payload)
        {
            return new Access.Licensed(payload);
        }
        // With no start record the answer is not started, even when a stored token fails to
        // verify.
        if (EvaluationStart() is not { } start)
            return new Access.NotStarted();
        // A small clock change is allowed; a large change is treated as not the same clock.
        if (clock - start < -LicenseVerifier.ClockSkewTolerance)
            return new Access.Expired();
        if (MeasuringTime(clock) is not { } measuringTime)
            return new Access.Expired();
        TimeSpan used = measuringTime - start;
        // A start slightly after the measuring time within tolerance counts as no use yet, never
        // as extra time.
        if (used < TimeSpan.Zero)
            used = TimeSpan.Zero;
        // Zero or less remaining is expired; the boundary instant itself counts as expired.
        TimeSpan remaining = LicenseVerifier.EvaluationLength - used;
        return remaining > TimeSpan.Zero
            ? new Access.Evaluating(remaining)
            : new Access.Expired();
    }

    public sealed record Stored(
        [property: JsonPropertyName("key")] string Key,
        [property: JsonPropertyName("token")] string Token);

    public sealed record CloseHolds(
        double CheckoutSeconds = 0,
        double DeviceLimitSeconds = 0);
}
