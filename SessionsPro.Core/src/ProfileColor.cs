namespace SessionsPro.Core;

/// <summary>A profile's badge colour. Swatches are drawn in this order.</summary>
public enum ProfileColor
{
    Indigo,
    Teal,
    Orange,
    Pink,
    Sky,
    Lime,
    Crimson,
    Brown,
    Clay,
    Gold,
}
