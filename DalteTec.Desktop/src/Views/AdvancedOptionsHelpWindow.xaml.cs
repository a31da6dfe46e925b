/*
 * Shows a help dialog for the advanced options, collapsing its algorithm section unless the caller
 * passes debug mode.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using DalteTec.Core;
using DalteTec.Desktop.Services;

namespace DalteTec.Desktop.Views;

public partial class AdvancedOptionsHelpWindow : Window
{
    public AdvancedOptionsHelpWindow(bool debugMode = false)
    {
        InitializeComponent();

        // Hide algorithm section if not in debug mode
        if (!debugMode)
        {
            AlgorithmSection.Visibility = Visibility.Collapsed;
        }
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
