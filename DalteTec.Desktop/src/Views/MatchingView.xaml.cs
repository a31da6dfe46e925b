/*
 * Hosts the matching screen's XAML content; its code only runs InitializeComponent when the
 * control is constructed.
 */
using System.Windows;
using System.Windows.Controls;
using DalteTec.Desktop.Models;
using DalteTec.Desktop.Services;
using DalteTec.Desktop.ViewModels;
using Microsoft.Win32;

namespace DalteTec.Desktop.Views;

public partial class MatchingView : UserControl
{
    public MatchingView()
    {
        InitializeComponent();
    }
}
