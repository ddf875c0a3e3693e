/*
 * Shows the stored licence state and this machine's ID, and activates with an email and key. The
 * constructor loads the state once and evaluates it for the status line; OnActivate passes that
 * same state to Activate and closes the dialog with a true result only when the app is usable and
 * not on trial.
 */
using System.Windows;
using LorleVo.Services;
using LorleVo.Models;

namespace LorleVo.Views;

/// <summary>Shows trial status and activates with a key.</summary>
public partial class LicenceWindow : Window
{
    private readonly AppServices _services;
    private readonly LicenceState _state;

    public LicenceWindow(AppServices services)
    {
        _services = services;
        _state = services.Licence.Load();
        InitializeComponent();
        MachineIdBox.Text = MachineIdService.Get();
        // Falls back to a fixed sales address when no email is stored.
        EmailBox.Text = string.IsNullOrWhiteSpace(_state.Email) ? "sales@tuning-shop.example" : _state.Email;
        KeyBox.Text = _state.Key;
        var st = _services.Licence.Evaluate(_state);
        // FirstSeenUtc is shown as a local short date.
        StatusLine.Text = $"{st.Caption}. First seen {_state.FirstSeenUtc.LocalDateTime:d}.";
    }

    private void OnCopyId(object sender, RoutedEventArgs e)
    {
        // Clipboard failures are reported in the status line instead of thrown.
        try
        {
            Clipboard.SetText(MachineIdBox.Text);
            StatusLine.Text = "Machine ID copied. Email sales@tuning-shop.example with this value for a seat.";
        }
        catch (Exception ex)
        {
            StatusLine.Text = "Clipboard failed: " + ex.Message;
        }
    }

    private void OnActivate(object sender, RoutedEventArgs e)
    {
        try
        {
            var st = _services.Licence.Activate(_state, EmailBox.Text, KeyBox.Text);
            StatusLine.Text = st.Caption;
            // A trial result keeps the window open.
            if (st.CanUseApp && !st.IsTrial)
            {
                DialogResult = true;
            }
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException is caught, shown as a warning; other exceptions
            // propagate.
            MessageBox.Show(this, ex.Message, "Licence", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
