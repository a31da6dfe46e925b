using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;

namespace DalteTec.Desktop.Views;

/// <summary>
/// Window for configuring columns in external CSV/Excel files.
/// Allows marking which columns to search, apply filters, and specify outputs.
/// </summary>
public partial class ColumnConfigurationWindow : Window
{
    private readonly string _dataSourceName;
    private readonly string _fileType;

    /// <summary>
    /// Collection of configured columns.
    /// </summary>
    public ObservableCollection<ColumnConfiguration> Columns { get; } = new();

    /// <summary>
    /// Gets whether the user saved the configuration.
    /// </summary>
    public bool WasSaved { get; private set; }

    public ColumnConfigurationWindow(
        string dataSourceName,
        string fileType,
        IEnumerable<string> columnNames,
        IEnumerable<ColumnConfiguration>? existingConfig = null)
    {
        InitializeComponent();

        _dataSourceName = dataSourceName;
        // Upper-cased for the label only; the casing of the name is kept.
        _fileType = fileType.ToUpperInvariant();
        FileInfoLabel.Text = $"{_fileType}: {dataSourceName}";

        // When a saved configuration is given, columnNames is ignored. Copies are added, so edits
        // here reach the caller only through Columns after a save.
        if (existingConfig != null)
        {
            foreach (var config in existingConfig)
                Columns.Add(config.Clone());
        }
        else
        {
            foreach (var colName in columnNames)
            {
                // Search starts off, so no smart defaults run here.
                Columns.Add(new ColumnConfiguration
                {
                    ColumnName = colName,
                    IsSearchColumn = false,
                    IsOutput = true,
                    IsMatchOnly = false,
                    FilterPattern = string.Empty
                });
            }
        }

        ColumnsItemsControl.ItemsSource = Columns;
    }

    /// <summary>
    /// Flags are cleared first so a column fixed since the last attempt loses its highlight. The
    /// search check runs before the regex check, and each failure returns with the dialog still
    /// open.
    /// </summary>
    private void OnSaveSettingsClicked(object sender, RoutedEventArgs e)
    {
        // Reset all validation flags
        foreach (var col in Columns)
            col.HasInvalidFilterPattern = false;

        // Validate: at least one column must be marked for search
        var searchColumns = Columns.Where(c => c.IsSearchColumn).ToList();
        if (searchColumns.Count == 0)
        {
            MessageBox.Show(
                "Please select at least one column for searching.",
                "Validation Error",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Validate regex patterns
        var invalidPatternColumns = new List<string>();
        foreach (var column in Columns)
        {
            // Empty or whitespace-only patterns count as no filter and are not validated.
            if (!string.IsNullOrWhiteSpace(column.FilterPattern))
            {
                if (!IsValidRegex(column.FilterPattern))
                {
                    // Every bad pattern is collected first, so one message lists them all.
                    column.HasInvalidFilterPattern = true;
                    invalidPatternColumns.Add(column.ColumnName);
                }
            }
        }

        if (invalidPatternColumns.Count > 0)
        {
            MessageBox.Show(
                $"Invalid regular expression in filter pattern for column(s):\n\n{string.Join("\n", invalidPatternColumns)}\n\nPlease correct the pattern(s) before saving.",
                "Invalid Regex Pattern",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Set before DialogResult so the caller can read it after ShowDialog returns. Setting
        // DialogResult requires that the window was opened with ShowDialog.
        WasSaved = true;
        DialogResult = true;
        Close();
    }

    private static bool IsValidRegex(string pattern)
    {
        try
        {
            // Bad syntax makes the Regex constructor throw an ArgumentException, which is caught
            // below. The pattern is never null here.
            _ = new Regex(pattern);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private void OnHelpClicked(object sender, RoutedEventArgs e)
    {
        // Owner keeps the help window over this dialog, and ShowDialog blocks it until help is
        // closed.
        var helpWindow = new ColumnConfigurationHelpWindow
        {
            Owner = this
        };
        helpWindow.ShowDialog();
    }

    /// <summary>
    /// Gets columns marked for searching.
    /// </summary>
    public IEnumerable<ColumnConfiguration> GetSearchColumns() =>
        Columns.Where(c => c.IsSearchColumn);

    /// <summary>
    /// Gets columns marked for output.
    /// </summary>
    public IEnumerable<ColumnConfiguration> GetOutputColumns() =>
        Columns.Where(c => c.IsOutput);
}
