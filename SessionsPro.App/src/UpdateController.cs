using System.Net.Http;
using System.Text.Json;
using System.Windows.Threading;
using SessionsPro.Core;

namespace SessionsPro.App;

/// <summary>
/// Tells the person when a newer version is out: at start and daily after, it reads the update
/// manifest from the licence server and notifies once per version.
/// </summary>
sealed class UpdateController(AppController app, AppServices services)
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly DispatcherTimer _daily = new() { Interval = TimeSpan.FromDays(1) };

    private string NotifiedFile => Path.Combine(services.StateDirectory, "update-notified");

    public void Start()
    {
        _daily.Tick += async (_, _) => await CheckAsync();
        _daily.Start();
        _ = CheckAsync();
    }

    /// <summary>One check. Offline or a manifest it can't read is a log line; the next check tries again.</summary>
    private async Task CheckAsync()
    {
        try
        {
            var json = await Http.GetStringAsync(new Uri(services.LicenseClient.Server, "updates/windows.json"));
            if (JsonSerializer.Deserialize<UpdateManifest>(json) is not { } manifest
                || !Version.TryParse(manifest.Version, out var latest))
            {
                Log.Write("update check: the manifest wasn't understood");
                return;
            }
            if (!Version.TryParse(services.AppVersion, out var current) || latest <= current) return;
            if (File.Exists(NotifiedFile) && File.ReadAllText(NotifiedFile).Trim() == manifest.Version) return;

            // Clicking the notice opens the installer's page.
            app.Notify($"Sessions Pro {manifest.Version} is available", manifest.Notes ?? "",
                Uri.TryCreate(manifest.Url, UriKind.Absolute, out var url) ? url : null);
            AtomicFile.WriteAllText(NotifiedFile, manifest.Version);
        }
        catch (Exception ex)
        {
            Log.Write("update check: " + ex.Message);
        }
    }
}
