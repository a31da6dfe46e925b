/*
 * Help window whose code only loads its markup and closes the window from a routed event handler.
 */
using System.Windows;
using System.Windows.Controls;

namespace DalteTec.Desktop.Views;

/// <summary>
/// Help window for Duplicate Review
/// </summary>
public partial class DuplicateReviewHelpWindow : Window
{
    public DuplicateReviewHelpWindow()
    {
        InitializeComponent();
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
