namespace SessionsPro.Core.Usage;

/// <summary>Where a profile's usage figures were read from.</summary>
public enum UsageSource
{
    /// <summary>The profile's own Claude Code sign-in.</summary>
    ClaudeCode,
}
