/*
 * Dialog showing the running build text and, when available, the newest build text. Both buttons
 * log the choice and then call one shared close step; the download button first tries to open a
 * fixed web address through the shell.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using BellaLor.Core;

namespace BellaLor.App.Views;

public partial class BlockedBuildDialog : Window
{
    private const string DownloadUrl = "https://updates.example/download";

    public BlockedBuildDialog(string running, string newest)
    {
        InitializeComponent();

        Running.Text = running;
        // Null or empty newest text hides both its label and value.
        if (newest is { Length: > 0 })
        {
            Newest.Text = newest;
        }
        else
        {
            CurrentLabel.Visibility = Visibility.Collapsed;
            Newest.Visibility = Visibility.Collapsed;
        }
    }

    private void Download_Click(object sender, RoutedEventArgs e)
    {
        AppLog.Info(LogArea.Launch, "blocked build: the download was opened in the browser");
        try
        {
            // UseShellExecute hands the address to the shell's default handler; failures are only
            // logged, so the dialog still closes.
            Process.Start(new ProcessStartInfo(DownloadUrl) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            AppLog.Warn(LogArea.Launch, "could not open the browser: " + ex.Message);
        }
        Finish();
    }

    private void Finish()
    {
        // Close is only called once the window is loaded.
        if (IsLoaded)
        {
            Close();
        }
    }

    private void NotNow_Click(object sender, RoutedEventArgs e)
    {
        AppLog.Info(LogArea.Launch, "blocked build: the person chose Not now");
        Finish();
    }
}
