namespace SessionsPro.Core.Usage;

/// <summary>How a usage fetch went, with the words the meter shows when there are no figures.</summary>
public sealed record UsageStatus(UsageStatusKind Kind, string Message)
{
    public static readonly UsageStatus Ok = new(UsageStatusKind.Ok, "");

    public static readonly UsageStatus SignedOut = new(UsageStatusKind.SignedOut,
        "Not signed in. Sign in to see this profile's usage.");

    public static readonly UsageStatus Expired = new(UsageStatusKind.Expired,
        "The sign-in has expired. Sign in again to see this profile's usage.");

    public static UsageStatus Unavailable(string message) => new(UsageStatusKind.Unavailable, message);
}
