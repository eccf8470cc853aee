using System.Windows;
using System.Windows.Controls;
using BellaLor.App.ViewModels;

namespace BellaLor.App.Views;

/// <summary>
/// The program's window: the Drivers, Backup, History, More apps and Settings tabs under the
/// program's own title bar. Closing it hides it to the notification area (see <see cref="TrayPresence"/>).
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _model = new();

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _model;
        TitleBar.Title = Title;

        // The kept offers are already on the tab; a fresh read follows once the window is up.
        Loaded += (_, _) => _ = _model.MemberPrices.RefreshAsync();
    }

    private void SwitchTheme_Click(object sender, RoutedEventArgs e) => ThemeManager.Toggle();

    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Lists inside the tabs raise the same routed event; only the tabs' own change counts.
        if (e.Source != Tabs || !MoreAppsTab.IsSelected) return;
        _ = _model.MemberPrices.OpenedAsync();
    }
}
