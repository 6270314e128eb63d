namespace SessionsPro.Core;

/// <summary>The browsers a private sign-in window can be opened in.</summary>
public enum BrowserKind
{
    /// <summary>
    /// Each member needs a case in ExeName and PrivateWindowArguments, or both throw for it.
    /// </summary>
    Edge,
    Chrome,
    Firefox,
    Brave,
}
