using System;
using System.Collections.Generic;

namespace SessionsPro.Core;

/// <summary>
/// What a <c>claudesessionspro://…</c> link asks of the app: either switch to the profile with a
/// given key, or refresh the list (a computer was added), or just come forward.
/// Pure link parsing, kept here so the URI rules are unit-testable.
/// </summary>
public abstract record ActivationLink
{
    /// <summary>The custom URI scheme the app is activated with.</summary>
    public const string Scheme = "claudesessionspro";

    /// <summary>Reads a link the window was activated with into what to do. A link with the host
    /// `computers-added` becomes <see cref="ComputersAdded"/>, one with a non-empty `key` query parameter
    /// becomes <see cref="Activate"/>; anything else becomes <see cref="Show"/>. A malformed or unknown
    /// link never throws.</summary>
    public static ActivationLink Parse(string link) {
        return
             string.IsNullOrWhiteSpace(link) || !Uri.TryCreate(link.Trim(), UriKind.Absolute, out var uri)
             || !String.Equals(uri.Scheme, Scheme, StringComparison.OrdinalIgnoreCase) ? new Show()
           : string.Equals(uri.Host,"computers-added",StringComparison.OrdinalIgnoreCase) ? new ComputersAdded()
           : !Query(uri.Query).TryGetValue("key", out var key) || key.Trim().Length == 0
                                                              ? new Show() : new Activate(key.Trim());
    }

    /// <summary>`a=b&amp;c=d` (and a leading `?`) → a key/value dictionary with OrdinalIgnoreCase keys;
    /// empty segments and segments without `=` or with an empty key are dropped. The first occurrence of a key wins.</summary>
    public static Dictionary<string, string> Query(string query) {
        var pairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)) {
            var kv = pair.Split('=', 2);
            if (kv.Length == 2 && kv[0].Length > 0)
                pairs.TryAdd(kv[0], Uri.UnescapeDataString(kv[1]));
        }
        return pairs;
    }

    /// <summary>Switch to the profile with this key.</summary>
    public sealed record Activate(string Key) : ActivationLink;

    /// <summary>Nothing to switch to — just bring the window forward.</summary>
    public sealed record Show : ActivationLink;

    /// <summary>A new computer was added — re-read the profile list.</summary>
    public sealed record ComputersAdded : ActivationLink;
}
