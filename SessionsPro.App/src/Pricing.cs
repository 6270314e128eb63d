namespace SessionsPro.App;

/// <summary>The one-time price every "Buy" and "Unlock" label shows, kept in one place.</summary>
static class Pricing
{
    public const string Display = "$19.99";
}
