namespace SessionsPro.Core;

/// <summary>The one place a badge colour becomes a value the UI can paint.</summary>
public static class ProfileColors
{
    /// <summary>"#RRGGBB" for <paramref name="color"/>.</summary>
    public static string Hex(ProfileColor color) => color switch
    {
        ProfileColor.Indigo => "#4F46E5",
        ProfileColor.Teal => "#0D9488",
        ProfileColor.Orange => "#EA580C",
        ProfileColor.Pink => "#DB2777",
        ProfileColor.Sky => "#0EA5E9",
        ProfileColor.Lime => "#65A30D",
        ProfileColor.Crimson => "#B91C1C",
        ProfileColor.Brown => "#92400E",
        ProfileColor.Clay => "#B9785A",
        ProfileColor.Gold => "#CA8A04",
        _ => throw new ArgumentOutOfRangeException(nameof(color)),
    };
}
