/*
 * Code-behind whose constructor only loads the control's XAML-defined layout.
 */
using System.Windows.Controls;

namespace BellaLor.App.Views;

public partial class BackupView : UserControl
{
    public BackupView()
    {
        InitializeComponent();
    }
}
