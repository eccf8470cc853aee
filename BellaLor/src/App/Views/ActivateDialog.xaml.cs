using System.Net.Http;
using System.Windows;
using BellaLor.Core;
using BellaLor.Protocol;

namespace BellaLor.App.Views;

/// <summary>
/// The account step: signing in with the e-mail and password of the account a licence is kept in.
/// Closes with a positive result once the server accepted the sign-in and it is stored on this PC.
/// </summary>
public partial class ActivateDialog : Window
{
    private static readonly HttpClient Http = new();

    /// <summary>
    /// <paramref name="suggestedEmail"/> starts the e-mail box, so signing in begins with the
    /// account that is expected; null leaves it empty.
    /// </summary>
    public ActivateDialog(string? suggestedEmail)
    {
        InitializeComponent();
        TitleBar.Title = Strings.ActivateDialog_SignInTitle;
        EmailBox.Text = suggestedEmail ?? "";
        // The box still empty takes the focus; with an address given, the password is what is missing.
        Loaded += (_, _) => { if (EmailBox.Text.Length == 0) EmailBox.Focus(); else PasswordBox.Focus(); };
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text.Trim();
        var password = PasswordBox.Password;
        if (email.Length == 0) { Show(Strings.ActivateDialog_EnterAnEmail); EmailBox.Focus(); return; }
        if (password.Length == 0) { Show(Strings.Common_EnterYourPassword); PasswordBox.Focus(); return; }

        IsEnabled = false;
        Show(Strings.Common_CheckingWithTheServer, error: false);
        try
        {
            var (computerId, _) = MachineIdentity.GetOrCreate();
            var outcome = await new AccountApiClient(Http).SignInAsync(email, password, computerId);

            switch (outcome.Result)
            {
                case AccountApiResult.Ok:
                    // Only the password's hash is kept (see AccountStore.Save).
                    AccountStore.Save(email, password);
                    var account = outcome.Account;
                    AccountStore.SaveEntitlement(account.Token, account.TokenExpiresUtc.GetValueOrDefault(), account.ProUntil, account.MaxPcs, account.ProForever);
                    AppLog.Info(LogArea.Account, $"signed in as {AppLog.Masked(email)} ({(account.IsPro ? "Pro" : "free")} account)");
                    DialogResult = true;
                    return;
                case AccountApiResult.Rejected:
                    AppLog.Info(LogArea.Account, "the sign-in was refused");
                    // The server's own reason where it gave one (the client falls back to the plain refusal).
                    Show(outcome.Message);
                    return;
                case AccountApiResult.NetworkError:
                    AppLog.Warn(LogArea.Account, "could not sign in: " + outcome.Message);
                    Show(Strings.Api_Offline);
                    return;
                default:
                    AppLog.Warn(LogArea.Account, "the sign-in answer was not understood: " + outcome.Message);
                    Show(Strings.Api_SignInUnavailable);
                    return;
            }
        }
        finally { IsEnabled = true; }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Show(string message, bool error = true)
    {
        MessageText.Text = message;
        // One text block carries both errors and progress; only its brush tells them apart.
        MessageText.Foreground = ThemeManager.Brush(error ? "ErrorBrush" : "MutedTextBrush");
        MessageText.Visibility = Visibility.Visible;
    }
}
