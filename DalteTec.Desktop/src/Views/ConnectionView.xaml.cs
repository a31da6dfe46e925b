/*
 * Code-behind that only loads the control's markup and holds no other logic.
 */
using System.Windows.Controls;

namespace DalteTec.Desktop.Views;

public partial class ConnectionView : UserControl
{
    public ConnectionView()
    {
        InitializeComponent();
    }
}
