/*
 * Wraps the standard file dialogs and message boxes used by the windows. Each file method returns
 * the chosen path, or null when the dialog is cancelled. ShowConfirmation returns true only for
 * Yes.
 */
using System.Windows;
using Microsoft.Win32;

namespace DalteTec.Desktop.Services;

/// <summary>
/// File dialogs and message boxes for the windows.
/// </summary>
public class DialogService : IDialogService
{
    public string? ShowOpenFileDialog(string title, string filter)
    {
        var dialog = new OpenFileDialog { Title = title, Filter = filter };
        // ShowDialog returns a nullable bool, and only true means a file was chosen.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? ShowSaveFileDialog(string title, string filter)
    {
        var dialog = new SaveFileDialog { Title = title, Filter = filter };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public bool ShowConfirmation(string message, string title) =>
        MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    public void ShowMessage(string message, string title) =>
        MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);

    public void ShowError(string message, string title) =>
        MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
}
