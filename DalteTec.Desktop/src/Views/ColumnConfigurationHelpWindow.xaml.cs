/*
 * Shows a static help dialog that only closes itself.
 */
using System.Windows;

namespace DalteTec.Desktop.Views;

public partial class ColumnConfigurationHelpWindow : Window
{
    public ColumnConfigurationHelpWindow()
    {
        InitializeComponent();
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
