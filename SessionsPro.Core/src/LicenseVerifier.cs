using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace SessionsPro.Core;

/// <summary>
/// Every check returns null on failure instead of throwing, so callers treat null as "not
/// licensed".
/// </summary>
public static class LicenseVerifier
{
    /// <summary>The public keys the app trusts, by kid.  The server signs with the PRIVATE half; the
    /// app carries NO private key material whatsoever.  A signature under a kid that isn't listed
    /// here is simply not trusted (§5.3 — a forged key must not verify).</summary>
    public static readonly IReadOnlyDictionary<string, string> PublicKeys = new Dictionary<string, string>
    {
        ["k1"] = "6GsUMqhW+93MhvYkjSznuk0wYwmrS1gaje9TLA/v954=",
    };

    public static readonly TimeSpan EvaluationLength = TimeSpan.FromHours(1);
    public static readonly TimeSpan ExpiryGrace = TimeSpan.FromDays(30);
    public static readonly TimeSpan RefreshAfter = TimeSpan.FromDays(30);
    public static readonly TimeSpan CloseCountdownLength = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan ClockSkewTolerance = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan ClockSetBackTolerance = TimeSpan.FromMinutes(5);

    /// <summary>Verifies a licence token against <paramref name="deviceId"/> and the current time,
    /// VALIDATING THE SIGNATURE BEFORE TRUSTING ANY PAYLOAD FIELD (§3.3).  Non-null only for a
    /// token that is genuine, addressed to this device, on a trusted key, and current.</summary>
    public static Payload? Verify(string token, string deviceId,
        DateTimeOffset? now = null, IReadOnlyDictionary<string, string>? keys = null)
    {
        var payload = VerifyIgnoringExpiry(token, deviceId, keys);
        // The check is strict, so a token whose expiry equals now counts as expired, matching the
        // "<=" in NeedsRefresh.
        return payload is not null && payload.ExpiresAt > (now ?? DateTimeOffset.UtcNow) ? payload : null;
    }

    /// <summary>Verifies authenticity — <b>signature, device binding — but NOT expiry</b> (§3.3.2).
    /// Distinguishing "dishonored" from "expired" is what lets the app keep working through an
    /// outage: a signature that checks out but whose <c>exp</c> has passed still proves this device
    /// held a licence the server issued.</summary>
    public static Payload? VerifyIgnoringExpiry(string token, string deviceId,
        IReadOnlyDictionary<string, string>? keys = null)
    {
        // With no key set supplied, only the built-in trusted keys apply.
        keys ??= PublicKeys;
        if (string.IsNullOrEmpty(token)) return null;

        var parts = token.Split('.');
        if (parts.Length != 3 || parts[0] != "v1") return null;             // version pinned OUTSIDE the signature too

        var payloadBytes = Base64Url(parts[1]);
        var sig = Base64Url(parts[2]);
        // An Ed25519 signature is exactly 64 bytes, and Verify reads a fixed length from offset 0,
        // so a shorter array must never reach it.
        if (payloadBytes is null || sig is null || sig.Length != 64) return null; // exactly 64 (research)

        Payload? payload;
        try
        {
            // Bytes are read as UTF-8 JSON, and any parse failure becomes a null result instead of
            // an exception.
            payload = JsonSerializer.Deserialize<Payload>(payloadBytes);
        }
        catch (JsonException)
        {
            return null;                                                    // malformed != valid (research)
        }
        // The deserializer can leave these reference fields null despite their non-nullable types,
        // so required claims are checked explicitly.
        if (payload is null || payload.V != 1 || payload.Kid is null ||
            payload.Dev is null || payload.Lic is null) return null;

        if (!keys.TryGetValue(payload.Kid, out var pubB64)) return null;    // unknown key => not trusted
        // FromUnixTimeSeconds throws outside this range, so this check keeps ExpiresAt and
        // IssuedAt from throwing later in Verify and NeedsRefresh; a payload built elsewhere gets
        // no such guard.
        if (!InUnixRange(payload.Exp) || !InUnixRange(payload.Iat)) return null;
        byte[] pub;
        try { pub = Convert.FromBase64String(pubB64); }
        catch (FormatException) { return null; }
        // Ed25519 public keys are 32 bytes; a key of any other length is rejected rather than
        // passed to Verify.
        if (pub.Length != Ed25519.PublicKeySize) return null;

        // The signed message is "v1." plus the payload segment exactly as received, not re-encoded
        // JSON, so any re-serialisation or padding change here breaks every signature.
        var msg = Encoding.UTF8.GetBytes("v1." + parts[1]);
        if (!Ed25519.Verify(sig, 0, pub, 0, msg, 0, msg.Length)) return null; // sign-then-validate (§3.3)

        // Only now, with the signature proven, is it safe to trust device binding and the claims.
        if (!string.Equals(payload.Dev, deviceId, StringComparison.Ordinal)) return null;
        return payload;
    }

    /// <summary>Renewal is due once the token has expired or more than <see cref="RefreshAfter"/>
    /// has passed since it was issued.</summary>
    public static bool NeedsRefresh(Payload payload, DateTimeOffset now) =>
        payload.ExpiresAt <= now || now - payload.IssuedAt > RefreshAfter;

    /// <summary>True when <paramref name="seconds"/> is a Unix time a <see cref="DateTimeOffset"/>
    /// can represent.</summary>
    internal static bool InUnixRange(long seconds) =>
        seconds >= DateTimeOffset.MinValue.ToUnixTimeSeconds() &&
        seconds <= DateTimeOffset.MaxValue.ToUnixTimeSeconds();

    /// <summary>SHA-256 of a domain-separated hardware identifier, lowercase hex (§3.1.2).</summary>
    public static string DeviceId(string hardwareId) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("ClaudeSessionsPro.device.v1:" + hardwareId))).ToLowerInvariant();

    /// <summary>Base64url, padding optional → bytes, or null.</summary>
    internal static byte[]? Base64Url(string s)
    {
        // Padding is restored to a multiple of 4, so a 22-character segment gains "==". A length
        // that leaves remainder 1 still fails and yields null.
        var std = s.Replace('-', '+').Replace('_', '/');
        while (std.Length % 4 != 0) std += "=";
        try { return Convert.FromBase64String(std); }
        catch (FormatException) { return null; }
    }

    /// <summary>The signed payload exactly as the server emitted it.  `iat`/`exp` are Unix seconds,
    /// compared as UTC instants — never Kind-sensitively local dates.</summary>
    public sealed record Payload(
        [property: JsonPropertyName("v")] int V,
        [property: JsonPropertyName("kid")] string Kid,
        [property: JsonPropertyName("lic")] string Lic,
        [property: JsonPropertyName("hint")] string Hint,
        [property: JsonPropertyName("dev")] string Dev,
        [property: JsonPropertyName("iat")] long Iat,
        [property: JsonPropertyName("exp")] long Exp,
        [property: JsonPropertyName("plan")] string Plan)
    {
        /// <summary>
        /// These throw for values outside the DateTimeOffset range, which VerifyIgnoringExpiry
        /// rules out before returning a payload.
        /// </summary>
        public DateTimeOffset IssuedAt => DateTimeOffset.FromUnixTimeSeconds(Iat);
        public DateTimeOffset ExpiresAt => DateTimeOffset.FromUnixTimeSeconds(Exp);
    }
}

/// <summary>The app's four states (§3.2).</summary>
public abstract record Access
{
    /// <summary>
    /// Only Licensed carries a verified payload; the other states hold no token data.
    /// </summary>
    public sealed record Licensed(LicenseVerifier.Payload Payload) : Access;
    public sealed record NotStarted : Access;
    public sealed record Evaluating(TimeSpan Remaining) : Access;
    public sealed record Expired : Access;
}
