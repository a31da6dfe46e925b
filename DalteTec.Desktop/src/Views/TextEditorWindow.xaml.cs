/*
 * Shows the given text for editing and writes it to the given path on Save, closing the dialog
 * with a true result. A failed write shows an error box and leaves the window open with WasSaved
 * still false.
 */
using System;
using System.IO;
using System.Windows;

namespace DalteTec.Desktop.Views;

/// <summary>
/// Edits a word-list file and saves it back to its path.
/// </summary>
public partial class TextEditorWindow : Window
{
    private readonly string _filePath;

    public bool WasSaved { get; private set; }

    public TextEditorWindow(string title, string content, string filePath)
    {
        InitializeComponent();
        Title = title;
        ContentTextBox.Text = content;
        _filePath = filePath;
    }

    private void OnSaveClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            File.WriteAllText(_filePath, ContentTextBox.Text);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Could not save the file: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        WasSaved = true;
        DialogResult = true;
    }
}
