namespace SessionsPro.Core.Usage;

/// <summary>How the meter names a <see cref="UsageSource"/>: "From this profile's …".</summary>
public static class UsageSourceNames
{
    public static string DisplayName(UsageSource source) => source switch
    {
        UsageSource.ClaudeCode => "Claude Code sign-in",
        _ => throw new ArgumentOutOfRangeException(nameof(source)),
    };
}
