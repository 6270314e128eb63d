namespace SessionsPro.App;

using System.Linq;
using System.Windows;
using static SessionsPro.Core.SignIn;

// Shown when a Claude sign-in link arrives but more than one sign-in is in progress, and there is
// no way to tell which waiting Claude it belongs to. So the application asks instead of guessing.
public partial class ChooseProfileWindow : Window
{
    // One choice per candidate.
    public sealed record Choice( string Name, string Detail, Waiting Waiting );

    public event Action<Waiting>? Chosen;

    public ChooseProfileWindow( IReadOnlyList<Waiting> candidates )
    {
        InitializeComponent();
        // Each candidate becomes one button showing the profile name and how long ago its sign-in
        // started. The list is built once, when the window opens.
        Choices.ItemsSource = candidates.Select( c => new Choice( c.Profile.DisplayName, Started( c.StartedAt ), c ) ).ToList();
    }

    // Tells the user how recently they started each sign-in. It is display text only and never
    // feeds a decision.
    private static string Started( DateTime at )
    {
        // Math.Max clamps a start time later than now to zero. The cast truncates, so 90 seconds
        // ago shows as 1 min and 59 seconds as just now.
        int minutes = (int)Math.Max( 0, (DateTime.Now - at).TotalMinutes );
        return minutes >= 1 ? $"Started signing in {minutes} min ago" : "Started signing in just now";
    }

    // The button's Tag carries its own Choice, so a rebuilt list can never route a click to the
    // wrong candidate. Chosen is invoked only after the window has closed.
    private void Choice_Click( object sender, RoutedEventArgs e )
    {
        // A click from an element without a Choice tag is ignored.
        if ( (sender as FrameworkElement)?.Tag is not Choice choice ) return;

        // Closing first means a handler that opens another window or throws does so with this
        // window already gone.
        Close();
        Chosen?.Invoke( choice.Waiting );
    }

    // Close without choosing. The link is dropped.
    private void Cancel_Click( object sender, RoutedEventArgs e )
    {
        Log.Write( "sign-in link dropped: no profile chosen" );
        Close();
    }
}
