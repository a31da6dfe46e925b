/*
 * Edits per-column search settings and the text data files that feed them. Columns passed in are
 * stored as their Clone() results in SearchColumns, which is bound to the items control, and
 * callers read them back when WasSaved is true after the dialog closes. The data folder is chosen
 * once in the constructor from the app state service or a fixed local fallback, and every
 * Show/Edit pair of handlers combines it with one file name. Preset buttons overwrite the options
 * of every column in the list after a Yes confirmation.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using DalteTec.Core;
using DalteTec.Desktop.Services;

namespace DalteTec.Desktop.Views;

public partial class AdvancedOptionsWindow : Window
{
    /// <summary>
    /// Both services stay null when no provider is passed or the service is unregistered; every use
    /// is null-guarded.
    /// </summary>
    private readonly IAppStateService? _appStateService;
    private readonly IMessageService? _messageService;
    private readonly string _dataDirectory;

    /// <summary>
    /// Holds the Clone() results, so edits made in the window act on these entries rather than on
    /// the instances the caller passed in.
    /// </summary>
    public ObservableCollection<ColumnConfiguration> SearchColumns { get; } = new();

    /// <summary>
    /// Set only by the Save button; any other way of closing leaves it false.
    /// </summary>
    public bool WasSaved { get; private set; }

    public AdvancedOptionsWindow(IEnumerable<ColumnConfiguration> searchColumns, IServiceProvider? serviceProvider = null)
    {
        InitializeComponent();

        // Get services from DI
        if (serviceProvider != null)
        {
            _appStateService = serviceProvider.GetService(typeof(IAppStateService)) as IAppStateService;
            _messageService = serviceProvider.GetService(typeof(IMessageService)) as IMessageService;
        }

        // Data directory: app data directory, or LocalApplicationData/Seltevan,LLC/DalteTec/Data
        _dataDirectory = _appStateService != null
            ? Path.Combine(_appStateService.GetAppDataDirectory(), "Data")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Seltevan,LLC", "DalteTec", "Data");

        foreach (var col in searchColumns)
        {
            SearchColumns.Add(col.Clone());
        }

        ColumnsItemsControl.ItemsSource = SearchColumns;
    }

    private void OnSaveSettingsClicked(object sender, RoutedEventArgs e)
    {
        WasSaved = true;
        // Setting DialogResult only works on a window opened with ShowDialog, where it also closes
        // the window.
        DialogResult = true;
        Close();
    }

    private async void OnHelpClicked(object sender, RoutedEventArgs e)
    {
        // Check if debug mode is enabled to show algorithm description
        bool debugMode = false;
        if (_appStateService != null)
        {
            var state = await _appStateService.GetStateAsync();
            // Defaults to false when there is no state service or the state is null, which hides
            // the algorithm section.
            debugMode = state?.DebugMode ?? false;
        }

        var helpWindow = new AdvancedOptionsHelpWindow(debugMode);
        helpWindow.Owner = this;
        helpWindow.ShowDialog();
    }

    private void OnShowTitlesClicked(object sender, RoutedEventArgs e)
    {
        ShowFileContents("Titles (Honorifics)", "honorific.txt");
    }

    private void OnEditTitlesClicked(object sender, RoutedEventArgs e)
    {
        EditFile("Edit Titles (Honorifics)", "honorific.txt");
    }

    private void OnShowArticlesClicked(object sender, RoutedEventArgs e)
    {
        ShowFileContents("Articles", "articles.txt");
    }

    private void OnEditArticlesClicked(object sender, RoutedEventArgs e)
    {
        EditFile("Edit Articles", "articles.txt");
    }

    private void OnShowCustomValuesClicked(object sender, RoutedEventArgs e)
    {
        ShowFileContents("Custom Values", "custom.txt");
    }

    private void OnEditCustomValuesClicked(object sender, RoutedEventArgs e)
    {
        EditFile("Edit Custom Values", "custom.txt");
    }

    private void OnShowSynonymsClicked(object sender, RoutedEventArgs e)
    {
        ShowFileContents("Synonyms", "synonyms.txt");
    }

    private void OnEditSynonymsClicked(object sender, RoutedEventArgs e)
    {
        EditFile("Edit Synonyms", "synonyms.txt");
    }

    private void OnShowAddressAbbreviationsClicked(object sender, RoutedEventArgs e)
    {
        ShowFileContents("Address Abbreviations", "address_abbreviations.txt");
    }

    private void OnEditAddressAbbreviationsClicked(object sender, RoutedEventArgs e)
    {
        EditFile("Edit Address Abbreviations", "address_abbreviations.txt");
    }

    private void ShowFileContents(string title, string fileName)
    {
        var filePath = Path.Combine(_dataDirectory, fileName);

        try
        {
            if (File.Exists(filePath))
            {
                var content = File.ReadAllText(filePath);
                // Whitespace-only files get a placeholder built from the lowercased title, e.g.
                // "(No titles (honorifics) defined)".
                if (string.IsNullOrWhiteSpace(content))
                {
                    MessageBox.Show($"(No {title.ToLower()} defined)", $"Current {title}",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show(content, $"Current {title}",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            else
            {
                // A missing file is reported as a warning with its full path, not as an error.
                MessageBox.Show($"File not found: {filePath}\n\nPlease restart the application to create default files.",
                    $"Current {title}", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error reading file: {ex.Message}", "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void EditFile(string title, string fileName)
    {
        var filePath = Path.Combine(_dataDirectory, fileName);

        try
        {
            // A missing file opens the editor on empty text rather than failing.
            string content = "";
            if (File.Exists(filePath))
            {
                content = File.ReadAllText(filePath);
            }

            var editor = new TextEditorWindow(title, content, filePath);
            editor.Owner = this;
            // Both conditions must hold before the info message is logged: the dialog returned
            // true and the editor reports a save.
            if (editor.ShowDialog() == true && editor.WasSaved)
            {
                _messageService?.AddInfo($"Saved changes to {fileName}");
            }
        }
        catch (Exception ex)
        {
            // Errors go both to an immediate dialog and, when available, to the message service
            // log.
            MessageBox.Show($"Error editing file: {ex.Message}", "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
            _messageService?.AddError($"Error editing {fileName}: {ex.Message}");
        }
    }

    private void OnDefaultsForNameSearchClicked(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(
            "Apply Name Search defaults to all columns?\n\n" +
            "This will set:\n" +
            "- Equate Synonyms: ON\n" +
            "- Remove Titles: ON\n" +
            "- Remove Punctuation: ON\n" +
            "- Remove Articles: ON\n" +
            "- Remove Blanks: ON\n" +
            "- Remove Consecutive Blanks: ON\n" +
            "- Ignore Word Order: ON\n" +
            "- All other options: OFF",
            "Apply Name Search Defaults",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        // Affects only the SearchColumns entries; nothing reaches the caller unless Save is
        // pressed afterwards.
        if (result == MessageBoxResult.Yes)
        {
            foreach (var col in SearchColumns)
            {
                ApplyNameSearchDefaults(col);
            }
        }
    }

    private void OnDefaultsForGeneralSearchClicked(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(
            "Apply General Search defaults to all columns?\n\n" +
            "This will set:\n" +
            "- Remove Punctuation: ON\n" +
            "- Remove Consecutive Blanks: ON\n" +
            "- All other options: OFF",
            "Apply General Search Defaults",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result == MessageBoxResult.Yes)
        {
            foreach (var col in SearchColumns)
            {
                // Applied to every column in the list, and a No answer leaves all columns
                // untouched.
                ApplyGeneralSearchDefaults(col);
            }
        }
    }
}
