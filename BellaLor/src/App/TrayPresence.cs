using System.Drawing;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace BellaLor.App;

/// <summary>
/// Keeps the running program's presence in the notification area.
/// </summary>
/// <remarks>
/// Closing the main window hides it to the notification area; a balloon says so the first time only.
/// Double-click restores the window, and the menu offers Open and Exit.
/// </remarks>
public sealed class TrayPresence : IDisposable
{
    private const string SeenBalloonSetting = "TrayBalloonShown";

    private readonly WinForms.NotifyIcon _icon;
    private readonly Window _window;
    private bool _balloonShown;
    private bool _clickOpensWindow;
    /// <summary>
    /// Read and written under the current user, so the balloon flag is per Windows account.
    /// </summary>
    private const string SettingsKey = "Software\\Northwind Labs\\BellaLor.Net";

    /// <summary>Set once the program is really exiting, so a close is no longer intercepted.</summary>
    public bool ExitRequested { get; private set; }

    /// <summary>
    /// Lets the next close go through with no hiding and no balloon.
    /// </summary>
    public void ExitForUpdate()
    {
        ExitRequested = true;
    }

    public TrayPresence(Window window)
    {
        _window = window;

        // Visible at once, so the icon shows from construction on; Dispose hides it.
        _icon = new WinForms.NotifyIcon { Icon = LoadIcon(), Visible = true, Text = @"BellaLor" };

        var menu = new WinForms.ContextMenuStrip();
        menu.Items.Add(Strings.Tray_OpenBellaLor, null, (_, _) => Show());
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add(Strings.Tray_Exit, null, (_, _) => ExitApplication());
        _icon.ContextMenuStrip = menu;

        _icon.DoubleClick += (_, _) => Show();

        // Only a notice raised through Notify brings the window up when its balloon is clicked.
        _icon.BalloonTipClicked += (_, _) => { if (_clickOpensWindow) Show(); };

        // Read from the registry so the once-only balloon stays shown once across restarts.
        _balloonShown = LoadSawBalloonFlag();
    }

    /// <summary>
    /// Handles <c>Window.Closing</c>: hides instead of exiting. Returns <c>true</c> when the close
    /// was intercepted.
    /// </summary>
    public bool HandleClosing()
    {
        if (ExitRequested)
        {
            // Returning false lets the caller allow the close.
            return false; // a close after an exit request is for real
        }

        _window.Hide();

        if (_balloonShown)
        {
            return true;
        }

        // Cleared so clicking this balloon does not restore the window; only Notify balloons do.
        _clickOpensWindow = false;
        _icon.ShowBalloonTip(5000, Strings.Tray_StillRunningTitle, Strings.Tray_StillRunningBody, WinForms.ToolTipIcon.Info);
        _balloonShown = true;
        // Saved at once, so a crash later does not show the balloon again next run.
        SaveSawBalloonFlag();
        return true;
    }

    /// <summary>
    /// Brings the window back from the notification area.
    /// </summary>
    public void Show()
    {
        _window.Show();
        // Shown first, then un-minimised, then activated, so a window left minimised comes to the
        // front.
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    /// <summary>
    /// Shows a further notice in the notification area. Clicking it restores the window.
    /// </summary>
    public void Notify(string title, string message, bool warning = false)
    {
        _clickOpensWindow = true;
        _icon.ShowBalloonTip(
            6000, title, message,
            warning ? WinForms.ToolTipIcon.Warning : WinForms.ToolTipIcon.Info);
    }

    /// <summary>
    /// Marks the exit before Shutdown so HandleClosing lets the windows close instead of hiding
    /// them.
    /// </summary>
    private void ExitApplication()
    {
        ExitRequested = true;
        // Hidden before shutdown so the icon does not linger in the notification area.
        _icon.Visible = false;
        Application.Current.Shutdown();
    }

    private static Icon LoadIcon()
    {
        // The application's own file icon first.
        try
        {
            string? exe = Environment.ProcessPath;
            if (exe is not null)
            {
                // May return null; then, or on a bad path, the generic application icon is used.
                Icon? own = Icon.ExtractAssociatedIcon(exe);
                if (own is not null)
                {
                    return own;
                }
            }
        }
        catch (Exception ex) when (ex is ArgumentException or FileNotFoundException)
        {
        }

        return SystemIcons.Application;
    }

    private static bool LoadSawBalloonFlag()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(SettingsKey);
        // Only a non-zero DWORD counts as seen; a missing key or value of another kind means not
        // seen.
        return key?.GetValue(SeenBalloonSetting) is int v && v != 0;
    }

    private static void SaveSawBalloonFlag()
    {
        using RegistryKey? key = Registry.CurrentUser.CreateSubKey(SettingsKey);
        // CreateSubKey creates the key if absent and opens it otherwise.
        key?.SetValue(SeenBalloonSetting, 1, RegistryValueKind.DWord);
    }

    public void Dispose()
    {
        // Hidden before disposing so the shell drops the icon at once.
        _icon.Visible = false;
        _icon.Dispose();
    }
}
