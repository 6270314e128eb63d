namespace SessionsPro.App;

using System.Windows;
using SessionsPro.Core;

// The purchase window: shown when a profile can't open, when the preview runs out, when an activation
// link fails, and when a key hits its device limit. It closes itself once this PC is licensed.
public partial class PaywallWindow : Window
{
    // One computer on the key, as the device-limit list shows it.
    public sealed record DeviceRow( string Name, string LastSeen );

    private readonly AppController _app;

    internal PaywallWindow( AppController app )
    {
        _app = app;
        InitializeComponent();
        DevicePackButton.Content = $"Add {LicenseClient.DevicePackSize} computers for {LicenseClient.DevicePackPrice}";
        _app.License.Changed += Refresh;
        // The controller outlives this window, so it stops calling in once the window is gone.
        Closed += ( _, _ ) => _app.License.Changed -= Refresh;
        Refresh();
    }

    private void Refresh()
    {
        var license = _app.License;
        if ( license.IsLicensed )
        {
            Close();
            return;
        }

        var devices = license.DeviceLimitDevices;
        if ( devices.Count > 0 )
        {
            Headline.Text = "This key is on all the computers it allows";
            Detail.Text = "Deactivate it on one of them, or add computers to it.";
        }
        else if ( license.PreviewOver )
        {
            Headline.Text = "Your 1-hour preview has ended";
            Detail.Text = "Buy a license to keep using your profiles. It's a one-time purchase.";
        }
        else
        {
            Headline.Text = "Sessions Pro isn't licensed on this PC";
            Detail.Text = "Buy a license, or activate the key you have.";
        }

        // Only once the preview is over: reading the countdown starts it.
        if ( license.PreviewOver && _app.Services.License.CloseCountdownRemaining() is var left && left > TimeSpan.Zero )
        {
            var what = license.KeepsRunningAfterPreview?.Invoke() == true ? "Your profiles close" : "Sessions Pro and your profiles close";
            Countdown.Text = $"{what} in {(int)left.TotalMinutes}:{left.Seconds:00}.";
            Countdown.Visibility = Visibility.Visible;
        }
        else
        {
            Countdown.Visibility = Visibility.Collapsed;
        }

        BuyButton.Content = license.WaitingForPayment ? "Reopen checkout" : $"Buy for {Pricing.Display}";
        ActivateButton.IsEnabled = DevicePackButton.IsEnabled = !license.Busy;
        DeviceLimitPanel.Visibility = devices.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        Devices.ItemsSource = devices
            .Select( d => new DeviceRow( d.Name, "last seen " + DateTimeOffset.FromUnixTimeSeconds( d.LastSeen ).LocalDateTime.ToString( "d MMM yyyy" ) ) )
            .ToList();
        Message.Text = license.WaitingForPayment ? "Waiting for your payment… finish checkout in your browser."
            : license.DevicePackPending ? "Finish paying for the extra computers in your browser. This PC activates on its own when you come back."
            : license.Message ?? "";
    }

    private void Buy_Click( object sender, RoutedEventArgs e ) => _app.License.Buy();

    private async void Activate_Click( object sender, RoutedEventArgs e )
    {
        if ( await _app.License.ActivateAsync( KeyBox.Text ) ) KeyBox.Text = "";
    }

    private async void DevicePack_Click( object sender, RoutedEventArgs e ) => await _app.License.BuyDevicePackAsync();
}
