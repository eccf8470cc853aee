using System.Windows;
using BellaLor.App.ViewModels;
using BellaLor.Core;
using BellaLor.Protocol;

namespace BellaLor.App.Views;

/// <summary>
/// Shown once a code has been redeemed on this PC: the licence it now holds, as the server read it
/// back. The licence is stored on this PC, so the rest of the program sees it at once.
/// </summary>
public partial class ActivatedDialog : Window
{
    /// <summary><paramref name="machine"/> is null when the licence could not be read back yet.</summary>
    public ActivatedDialog(MachineLicence? machine)
    {
        InitializeComponent();
        TitleBar.Title = Strings.ActivatedDialog_Title;

        AcceptedText.Text = machine is null ? Strings.ActivatedDialog_Accepted
            : machine.ExpiresUtc is { } until ? string.Format(Strings.ActivatedDialog_AcceptedUntil, until.ToLocalTime().InSentence())
            : Strings.ActivatedDialog_AcceptedPerpetual;

        // Without a licence read back there is nothing to keep; the next account refresh reads it.
        if (machine is null) return;
        AccountStore.SaveLicence(machine.LicenceId, machine.ProductCode, machine.ExpiresUtc, machine.Seats, machine.AutoRenews, machine.WindowState);
        if (Application.Current.MainWindow?.DataContext is MainViewModel model) model.NotifyAccountChanged();
    }

    private void Done_Click(object sender, RoutedEventArgs e) => Close();
}
