namespace SessionsPro.Core.Usage;

/// <summary>The two limits Claude shows. Session comes first, which is the order the parsers sort by.</summary>
public enum UsageWindowKind
{
    Session,
    Weekly,
}
