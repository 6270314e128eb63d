namespace SessionsPro.Core.Usage;

/// <summary>How a usage fetch went.</summary>
public enum UsageStatusKind
{
    Ok,
    SignedOut,
    Expired,
    Unavailable,
}
