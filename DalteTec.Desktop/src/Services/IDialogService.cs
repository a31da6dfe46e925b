/*
 * Declares dialogs: open and save pickers return a path or null, confirmation returns bool,
 * messages and errors return nothing.
 */
using System.Windows;
using Microsoft.Win32;

namespace DalteTec.Desktop.Services;

public interface IDialogService
{
    string? ShowOpenFileDialog(string title, string filter);
    string? ShowSaveFileDialog(string title, string filter);
    bool ShowConfirmation(string message, string title);
    void ShowMessage(string message, string title);
    void ShowError(string message, string title);
}
