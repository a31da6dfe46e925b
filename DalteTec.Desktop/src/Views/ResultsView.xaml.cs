/*
 * Hosts the results user control; only loads its XAML-defined layout.
 */
using System.Windows;
using System.Windows.Controls;
using DalteTec.Desktop.Services;

namespace DalteTec.Desktop.Views
{
    public partial class ResultsView : UserControl
    {
        public ResultsView()
        {
            InitializeComponent();
        }
    }
}
