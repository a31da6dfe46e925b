/*
 * Help window whose only code-behind closes it when the close button is clicked.
 */
using System.Windows;

namespace DalteTec.Desktop.Views
{
    public partial class HelpWindow : Window
    {
        public HelpWindow()
        {
            InitializeComponent();
        }

        private void OnCloseClicked(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
