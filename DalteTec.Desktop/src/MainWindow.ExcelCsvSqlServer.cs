/*
 * Drives the first step of the matching workflow and the start of the second. Choosing a data
 * source shows that source's panel and wipes the selections of every source. Browsing or
 * connecting fills a sheet or table list, and picking an entry loads its columns into
 * _availableColumns. Each successful column load clears _columnConfigurations, enables the Step 2
 * border and calls UpdateStepStates. File and database reads run inside Task.Run, and after each
 * await the code resumes on the WPF dispatcher thread to touch controls. Every load shows the
 * data-source loading overlay and hides it in a finally block, so the overlay is cleared on
 * success, on an early return and on error.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Extensions.DependencyInjection;
using DalteTec.Core;
using DalteTec.Desktop.Services;
using DalteTec.Desktop.Views;
using Velopack;
using Microsoft.Win32;

namespace DalteTec.Desktop;

/// <summary>
/// Main window for EldeDor Matching Utility with 3-step workflow.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Copies a persisted ColumnConfigState into a new ColumnConfiguration, one property at a time.
    /// A null state throws a NullReferenceException. A property added to ColumnConfiguration but
    /// not assigned here keeps its default value after a restore.
    /// </summary>
    private static ColumnConfiguration ColumnConfigStateToColumnConfiguration(ColumnConfigState state)
    {
        return new ColumnConfiguration
        {
            ColumnName = state.ColumnName,
            IsSearchColumn = state.IsSearchColumn,
            IsOutput = state.IsOutput,
            IsMatchOnly = state.IsMatchOnly,
            FilterPattern = state.FilterPattern,
            CharsToMatch = state.CharsToMatch,
            UsePhoneticMatch = state.UsePhoneticMatch,
            EquateSynonyms = state.EquateSynonyms,
            EquateAddressAbbreviations = state.EquateAddressAbbreviations,
            RemoveTitles = state.RemoveTitles,
            RemovePunctuation = state.RemovePunctuation,
            RemoveArticles = state.RemoveArticles,
            RemoveCustom = state.RemoveCustom,
            RemoveBlanks = state.RemoveBlanks,
            RemoveConsecutiveBlanks = state.RemoveConsecutiveBlanks,
            RemoveNumerics = state.RemoveNumerics,
            RemoveNonNumerics = state.RemoveNonNumerics,
            CaseSensitive = state.CaseSensitive,
            IgnoreWordOrder = state.IgnoreWordOrder,
            Weight = state.Weight
        };
    }
    #region Helper Methods

    /// <summary>
    /// Records the message with _messageService when that service is set; the null-conditional call
    /// skips it otherwise. It then shows a modal error box that blocks until the user dismisses it.
    /// </summary>
    private void ShowError(string title, string message)
    {
        _messageService?.AddError(message);
        MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>Opens the support window.</summary>
    private void OnSupportClicked(object sender, RoutedEventArgs e)
    {
        // Owner is set so the dialog stays centred on and above this window; ShowDialog blocks
        // until it closes.
        var window = new SupportWindow(_serviceProvider) { Owner = this };
        window.ShowDialog();
    }

    /// <summary>Opens the activation window; refreshes license status after it closes.</summary>
    private void OnLockIconClicked(object sender, RoutedEventArgs e)
    {
        var window = new ActivationWindow(_serviceProvider) { Owner = this };
        window.ShowDialog();
        // Runs only after the activation dialog closes, so the status shown reflects whatever the
        // user did in that dialog.
        UpdateLicenseStatus();
    }

    /// <summary>
    /// Opens settings as a modal dialog built from the same service provider; nothing here is
    /// refreshed after it closes.
    /// </summary>
    private void OnSettingsClicked(object sender, RoutedEventArgs e)
    {
        var window = new SettingsWindow(_serviceProvider) { Owner = this };
        window.ShowDialog();
    }

    private void OnHelpClicked(object sender, RoutedEventArgs e)
    {
        var window = new HelpWindow { Owner = this };
        window.ShowDialog();
    }

    #endregion

    #region Step 1: Data Source Selection

    /// <summary>
    /// Returns early while _isInitializing is set, so checked events raised during setup don't wipe
    /// selections being restored.
    /// </summary>
    private void OnDataSourceChanged(object sender, RoutedEventArgs e)
    {
        if (_isInitializing) return;

        // Show/hide config panels based on selected data source
        ExcelConfigPanel.Visibility = DataSourceExcel.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // Each panel is visible only when its own radio button is checked, so at most the checked
        // source's panel shows.
        CsvConfigPanel.Visibility = DataSourceCsv.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        SqlServerConfigPanel.Visibility = DataSourceSqlServer.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PostgresConfigPanel.Visibility = DataSourcePostgres.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        AccessConfigPanel.Visibility = DataSourceAccess.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        MySqlConfigPanel.Visibility = DataSourceMySql.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        SqliteConfigPanel.Visibility = DataSourceSqlite.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        OdbcConfigPanel.Visibility = DataSourceOdbc.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        GoogleSheetsConfigPanel.Visibility = DataSourceGoogleSheets.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        
        // Show empty state if none selected
        bool anySelected = DataSourceExcel.IsChecked == true || DataSourceCsv.IsChecked == true || 
                          DataSourceSqlServer.IsChecked == true || DataSourcePostgres.IsChecked == true ||
                          DataSourceAccess.IsChecked == true || DataSourceMySql.IsChecked == true || 
                          DataSourceSqlite.IsChecked == true || DataSourceOdbc.IsChecked == true ||
                          DataSourceGoogleSheets.IsChecked == true;
        // The placeholder panel shows only when none of the nine radio buttons is checked.
        OtherConfigPanel.Visibility = anySelected ? Visibility.Collapsed : Visibility.Visible;

        // Reset selections when data source changes
        ResetFileSelection();
    }

    /// <summary>
    /// Resets the state of every source, not just the one being left, so switching from Excel to
    /// MySQL also clears the Excel path and sheet. Database fields return to fixed defaults:
    /// PostgreSQL gets host localhost, port 5432 and user postgres; MySQL gets host localhost, port
    /// 3306 and user root. Google Sheets returns to public. Each list is refilled with one
    /// placeholder item that has no Tag, which the selection handlers ignore.
    /// </summary>
    private void ResetFileSelection()
    {
        _selectedFilePath = null;
        _selectedSheet = "";
        _availableColumns.Clear();
        _columnConfigurations.Clear();
        
        // Reset SQL Server selections
        _sqlConnectionString = null;
        _sqlSelectedTable = "";
        _customSqlQuery = null;
        
        // Reset PostgreSQL selections
        _pgConnectionString = null;
        _pgSelectedTable = "";
        _pgCustomSqlQuery = null;
        
        // Reset Access selections
        _accessFilePath = null;
        _accessSelectedTable = "";
        _accessCustomSqlQuery = null;
        
        // Reset MySQL selections
        _mySqlConnectionString = null;
        _mySqlSelectedTable = "";
        _mySqlCustomSqlQuery = null;
        
        // Reset SQLite selections
        _sqliteFilePath = null;
        _sqliteSelectedTable = "";
        _sqliteCustomSqlQuery = null;
        
        // Reset ODBC selections
        _odbcConnectionString = null;
        _odbcSelectedTable = "";
        _odbcCustomSqlQuery = null;
        
        // Reset Google Sheets selections
        _googleSheetsSpreadsheetUrl = null;
        _googleSheetsSelectedSheet = "";
        _googleSheetsIsPublic = true;
        
        // Reset Excel UI
        ExcelFilePathLabel.Text = "No file selected";
        
        // Reset CSV UI
        CsvFilePathLabel.Text = "No file selected";

        SelectedFileLabel.Text = "";
        ColumnsConfiguredLabel.Text = "";
        AdvancedOptionsLabel.Text = "";
        
        // Reset Excel dropdown
        ExcelSheetComboBox.Items.Clear();
        // The placeholder has no Tag, so OnExcelSheetChanged returns early instead of trying to
        // load a sheet.
        ExcelSheetComboBox.Items.Add(new ComboBoxItem { Content = "-- Select a file first --", IsSelected = true });
        ExcelSheetComboBox.IsEnabled = false;

        // Reset SQL Server UI
        SqlServerNameTextBox.Text = "";
        SqlDatabaseTextBox.Text = "";
        SqlUsernameTextBox.Text = "";
        SqlPasswordBox.Password = "";
        // If this changes the selection, OnSqlAuthTypeChanged runs and sets credential-field
        // visibility for the first auth entry.
        SqlAuthTypeComboBox.SelectedIndex = 0;
        
        SqlTableComboBox.Items.Clear();
        SqlTableComboBox.Items.Add(new ComboBoxItem { Content = "-- Connect to database first --", IsSelected = true });
        SqlTableComboBox.IsEnabled = false;
        // Custom SQL stays disabled below because it needs a live connection, which this reset
        // discards.
        SqlConnectionStatusLabel.Text = "";
        
        // Disable Custom SQL button (requires connection)
        BtnCustomSql.IsEnabled = false;

        // Reset PostgreSQL UI
        PgHostTextBox.Text = "localhost";
        // Port values are plain text here; they are parsed wherever the connection is built.
        PgPortTextBox.Text = "5432";
        PgDatabaseTextBox.Text = "";
        PgUsernameTextBox.Text = "postgres";
        PgPasswordBox.Password = "";
        
        PgTableComboBox.Items.Clear();
        PgTableComboBox.Items.Add(new ComboBoxItem { Content = "-- Connect to database first --", IsSelected = true });
        PgTableComboBox.IsEnabled = false;
        PgConnectionStatusLabel.Text = "";
        
        // Disable PostgreSQL Custom SQL button (requires connection)
        BtnPgCustomSql.IsEnabled = false;
        
        // Reset Access UI
        AccessFilePathLabel.Text = "No file selected";
        
        AccessTableComboBox.Items.Clear();
        AccessTableComboBox.Items.Add(new ComboBoxItem { Content = "-- Select a file first --", IsSelected = true });
        AccessTableComboBox.IsEnabled = false;
        AccessConnectionStatusLabel.Text = "";
        
        // Disable Access Custom SQL button (requires connection)
        BtnAccessCustomSql.IsEnabled = false;
        
        // Reset MySQL UI
        MySqlHostTextBox.Text = "localhost";
        MySqlPortTextBox.Text = "3306";
        MySqlDatabaseTextBox.Text = "";
        MySqlUsernameTextBox.Text = "root";
        MySqlPasswordBox.Password = "";
        
        MySqlTableComboBox.Items.Clear();
        MySqlTableComboBox.Items.Add(new ComboBoxItem { Content = "-- Connect to database first --", IsSelected = true });
        MySqlTableComboBox.IsEnabled = false;
        MySqlConnectionStatusLabel.Text = "";
        
        // Disable MySQL Custom SQL button (requires connection)
        BtnMySqlCustomSql.IsEnabled = false;
        
        // Reset SQLite UI
        SqliteFilePathLabel.Text = "No file selected";
        
        SqliteTableComboBox.Items.Clear();
        SqliteTableComboBox.Items.Add(new ComboBoxItem { Content = "-- Select a file first --", IsSelected = true });
        SqliteTableComboBox.IsEnabled = false;
        SqliteConnectionStatusLabel.Text = "";
        
        // Disable SQLite Custom SQL button (requires connection)
        BtnSqliteCustomSql.IsEnabled = false;
        
        // Reset ODBC UI
        OdbcConnectionStringTextBox.Text = "";
        
        OdbcTableComboBox.Items.Clear();
        OdbcTableComboBox.Items.Add(new ComboBoxItem { Content = "-- Connect first --", IsSelected = true });
        OdbcTableComboBox.IsEnabled = false;
        OdbcConnectionStatusLabel.Text = "";
        
        // Disable ODBC Custom SQL button (requires connection)
        BtnOdbcCustomSql.IsEnabled = false;
        
        // Reset Google Sheets UI
        GoogleSheetsUrlTextBox.Text = "";
        
        GoogleSheetsSheetComboBox.Items.Clear();
        GoogleSheetsSheetComboBox.Items.Add(new ComboBoxItem { Content = "-- Connect first --", IsSelected = true });
        GoogleSheetsSheetComboBox.IsEnabled = false;
        GoogleSheetsConnectionStatusLabel.Text = "";

        // Collapse Step 2
        Step2Border.Opacity = 0.5;
        Step2Border.IsEnabled = false;
        UpdateStepStates();
    }

    /// <summary>
    /// LoadExcelFile catches its own exceptions, so this async void handler doesn't let a read
    /// error escape to the dispatcher.
    /// </summary>
    private async void OnBrowseExcelClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select Excel File",
            Filter = "Excel Files|*.xlsx;*.xls|All Files|*.*",
            FilterIndex = 1
        };

        if (dialog.ShowDialog() == true)
        {
            await LoadExcelFile(dialog.FileName);
        }
    }

    /// <summary>
    /// Sets _fileType to "EXCEL" before reading; OnCsvDelimiterChanged checks that value, so a
    /// delimiter change won't re-read an Excel file as CSV.
    /// </summary>
    private async Task LoadExcelFile(string filePath)
    {
        try
        {
            _selectedFilePath = filePath;
            _fileType = "EXCEL";
            ExcelFilePathLabel.Text = System.IO.Path.GetFileName(filePath);

            await ShowDataSourceLoadingAsync("Reading Excel file...");
            
            // A new ExcelDataSource is opened, queried and disconnected off the UI thread. The
            // finally block disposes it when it implements IDisposable, even if ConnectAsync or
            // GetTablesAsync throws and DisconnectAsync is skipped.
            var sheetNames = await Task.Run(async () =>
            {
                var dataSource = new DataAccess.Sources.ExcelDataSource(filePath);
                try
                {
                    await dataSource.ConnectAsync();
                    var sheets = await dataSource.GetTablesAsync();
                    await dataSource.DisconnectAsync();
                    return sheets;
                }
                finally
                {
                    (dataSource as IDisposable)?.Dispose();
                }
            });

            // Populate Excel sheet ComboBox
            ExcelSheetComboBox.Items.Clear();
            
            // An empty workbook leaves a disabled placeholder and returns. The finally block still
            // hides the overlay, and Step 2 stays disabled from the earlier reset.
            if (sheetNames.Count == 0)
            {
                ExcelSheetComboBox.Items.Add(new ComboBoxItem { 
                    Content = "-- No sheets found --", 
                    IsSelected = true
                });
                ExcelSheetComboBox.IsEnabled = false;
                SelectedFileLabel.Text = "No sheets found in file";
                return;
            }

            // Add available sheets - use Tag for the actual sheet name
            foreach (var sheet in sheetNames)
            {
                // Tag holds the real sheet name, and OnExcelSheetChanged reads Tag rather than
                // Content. Untagged placeholders are therefore told apart from real sheets.
                ExcelSheetComboBox.Items.Add(new ComboBoxItem { 
                    Content = sheet,
                    Tag = sheet
                });
            }

            ExcelSheetComboBox.IsEnabled = true;
            // Moving the selection from none to index 0 raises SelectionChanged.
            // OnExcelSheetChanged then loads the first sheet's columns without any further click.
            ExcelSheetComboBox.SelectedIndex = 0;
            
            SelectedFileLabel.Text = "Select a sheet to continue";
        }
        catch (Exception ex)
        {
            ShowError("Error", $"Error loading Excel file: {ex.Message}");
        }
        finally
        {
            HideDataSourceLoading();
        }
    }

    private async void OnExcelSheetChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips events during initialization and the null selection raised while Items.Clear
        // empties the list.
        if (_isInitializing || ExcelSheetComboBox.SelectedItem == null) return;

        var selectedItem = ExcelSheetComboBox.SelectedItem as ComboBoxItem;
        if (selectedItem?.Tag == null) return;

        // A Tag whose ToString returns null becomes an empty sheet name, and LoadColumnsFromExcel
        // then returns without reading.
        _selectedSheet = selectedItem.Tag.ToString() ?? "";

        // Load columns from selected sheet
        await LoadColumnsFromExcel();
    }

    /// <summary>
    /// Needs both a file path and a sheet name; if either is missing it returns before the overlay
    /// is shown.
    /// </summary>
    private async Task LoadColumnsFromExcel()
    {
        try
        {
            if (string.IsNullOrEmpty(_selectedFilePath) || 
                string.IsNullOrEmpty(_selectedSheet))
                return;

            await ShowDataSourceLoadingAsync("Reading Excel columns...");

            // Use ExcelDataSource to get columns
            var filePath = _selectedFilePath;
            // The path and sheet are copied into locals so the background read uses the values
            // from the start of the call, even if a later selection changes the fields.
            var sheet = _selectedSheet;
            var columns = await Task.Run(async () =>
            {
                var dataSource = new DataAccess.Sources.ExcelDataSource(filePath);
                try
                {
                    await dataSource.ConnectAsync();
                    var cols = await dataSource.GetColumnsAsync(sheet);
                    await dataSource.DisconnectAsync();
                    return cols;
                }
                finally
                {
                    (dataSource as IDisposable)?.Dispose();
                }
            });

            // Replaces the column list outright. Columns from a previous sheet don't carry over.
            _availableColumns = columns.ToList();
            
            // With no columns, the method warns and returns before clearing configurations or
            // enabling Step 2. _availableColumns is left empty.
            if (_availableColumns.Count == 0)
            {
                MessageBox.Show("No columns found in the selected sheet.", 
                    "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Reset for new configuration
            _columnConfigurations.Clear();
            // Configurations and summary labels are cleared because they described the previous
            // sheet's columns.
            ColumnsConfiguredLabel.Text = "";
            AdvancedOptionsLabel.Text = "";

            // Update file label to show sheet name
            SelectedFileLabel.Text = $"Ready: {System.IO.Path.GetFileName(_selectedFilePath)} - {_selectedSheet} ({_availableColumns.Count} columns)";
            
            // Enable Step 2
            Step2Border.Opacity = 1.0;
            Step2Border.IsEnabled = true;
            // UpdateStepStates is called after the border is enabled, so it sees Step 2 as
            // available.
            UpdateStepStates();

            // Save state so user doesn't lose progress on crash/restart
            SaveCurrentStateAsync();
        }
        catch (Exception ex)
        {
            ShowError("Error", $"Error reading Excel sheet: {ex.Message}");
        }
        finally
        {
            HideDataSourceLoading();
        }
    }

    /// <summary>
    /// Opens the CSV browse dialog; the first filter (*.csv) is selected by default.
    /// </summary>
    private async void OnBrowseCsvClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select CSV File",
            Filter = "CSV Files|*.csv|Text Files|*.txt|All Files|*.*",
            FilterIndex = 1
        };

        if (dialog.ShowDialog() == true)
        {
            await LoadCsvFileAsync(dialog.FileName);
        }
    }

    /// <summary>
    /// Reads the delimiter from the selected item's Tag and falls back to a comma when the Tag is
    /// missing.
    /// </summary>
    private void OnCsvDelimiterChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing || CsvDelimiterComboBox.SelectedItem == null) return;

        var selectedItem = CsvDelimiterComboBox.SelectedItem as ComboBoxItem;
        _csvDelimiter = selectedItem?.Tag?.ToString() ?? ",";

        // Re-reads the columns only when a CSV file is already loaded. The task is discarded
        // because LoadColumnsFromCsv catches its own errors and hides its overlay.
        if (!string.IsNullOrEmpty(_selectedFilePath) && _fileType == "CSV")
        {
            _ = LoadColumnsFromCsv();
        }
    }

    private async Task LoadColumnsFromCsv()
    {
        try
        {
            if (string.IsNullOrEmpty(_selectedFilePath))
                return;

            await ShowDataSourceLoadingAsync("Reading CSV columns...");

            var filePath = _selectedFilePath;
            // Only the first character of the delimiter string is used; for example, a Tag of ";"
            // gives ';', and an empty string falls back to ','.
            char delimiter = _csvDelimiter.Length > 0 ? _csvDelimiter[0] : ',';
            var columns = await Task.Run(async () =>
            {
                // The source's own Name is passed as the table name when listing columns, because
                // a CSV file has only one table. Disposal follows the same pattern as the Excel
                // reads.
                var dataSource = new DataAccess.Sources.CsvDataSource(filePath, delimiter, true);
                try
                {
                    await dataSource.ConnectAsync();
                    var cols = await dataSource.GetColumnsAsync(dataSource.Name);
                    await dataSource.DisconnectAsync();
                    return cols;
                }
                finally
                {
                    (dataSource as IDisposable)?.Dispose();
                }
            });

            _availableColumns = columns.ToList();
            
            // Zero columns usually means the wrong delimiter, so the warning points there and Step
            // 2 is not enabled.
            if (_availableColumns.Count == 0)
            {
                MessageBox.Show($"No columns found in the CSV file. Check the delimiter setting.", 
                    "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Reset for new configuration
            _columnConfigurations.Clear();
            ColumnsConfiguredLabel.Text = "";
            AdvancedOptionsLabel.Text = "";

            // The label shows only the file name, because a CSV file has no sheet to name.
            SelectedFileLabel.Text = $"Ready: {System.IO.Path.GetFileName(_selectedFilePath)} ({_availableColumns.Count} columns)";
            
            // Enable Step 2
            Step2Border.Opacity = 1.0;
            Step2Border.IsEnabled = true;
            UpdateStepStates();

            // Save state so user doesn't lose progress on crash/restart
            SaveCurrentStateAsync();
        }
        catch (Exception ex)
        {
            ShowError("Error", $"Error reading CSV file: {ex.Message}");
        }
        finally
        {
            HideDataSourceLoading();
        }
    }

    #endregion


    #region SQL Server Configuration

    /// <summary>
    /// Username and password fields show only when the Tag is "SqlServer". Any other Tag, or a
    /// missing Tag (which defaults to "Windows"), collapses them without clearing their contents.
    /// </summary>
    private void OnSqlAuthTypeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing || SqlAuthTypeComboBox.SelectedItem == null) return;

        var selectedItem = SqlAuthTypeComboBox.SelectedItem as ComboBoxItem;
        var authType = selectedItem?.Tag?.ToString() ?? "Windows";

        // Show/hide username and password fields based on auth type
        // Windows authentication doesn't need them
        var visibility = authType == "SqlServer" ? Visibility.Visible : Visibility.Collapsed;
        SqlUsernameLabel.Visibility = visibility;
        SqlUsernameTextBox.Visibility = visibility;
        SqlPasswordLabel.Visibility = visibility;
        SqlPasswordBox.Visibility = visibility;
    }

    /// <summary>
    /// Untagged placeholders and the null selection left by custom SQL are ignored by the checks
    /// below.
    /// </summary>
    private async void OnSqlTableChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing || SqlTableComboBox.SelectedItem == null) return;

        var selectedItem = SqlTableComboBox.SelectedItem as ComboBoxItem;
        if (selectedItem?.Tag == null) return;

        _sqlSelectedTable = selectedItem.Tag.ToString() ?? "";
        // Choosing a table discards any custom query, so a table and a query are never both
        // active.
        _customSqlQuery = null; // Clear any custom SQL when table is selected

        await LoadColumnsFromSqlServer();
    }

    /// <summary>
    /// Needs _sqlConnectionString to be set by a successful connection; otherwise it warns and
    /// returns.
    /// </summary>
    private void OnCustomSqlClicked(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_sqlConnectionString))
        {
            MessageBox.Show("Please connect to a database first.", "No Connection", 
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Open SQL Editor window
        var editorWindow = new SqlEditorWindow(_sqlConnectionString, _customSqlQuery, SqlEditorDatabaseType.SqlServer);
        editorWindow.Owner = this;

        // The result is used only when the dialog returns true and QueryConfirmed is set.
        if (editorWindow.ShowDialog() == true && editorWindow.QueryConfirmed)
        {
            // Store the custom SQL query
            _customSqlQuery = editorWindow.SqlQuery;
            _availableColumns = editorWindow.Columns.ToList();
            
            // Clear table selection since we're using custom SQL
            _sqlSelectedTable = "";
            // Setting the index to -1 makes SelectedItem null. OnSqlTableChanged therefore returns
            // early and doesn't clear the query stored just above.
            SqlTableComboBox.SelectedIndex = -1;

            // By this point the query is already stored and the table cleared, even when the
            // result has no columns.
            if (_availableColumns.Count == 0)
            {
                MessageBox.Show("No columns found in the query result.", 
                    "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Reset for new configuration
            _columnConfigurations.Clear();
            ColumnsConfiguredLabel.Text = "";
            AdvancedOptionsLabel.Text = "";

            // Update status label

            var server = SqlServerNameTextBox.Text.Trim();
            var db = SqlDatabaseTextBox.Text.Trim();
            // The label is built from the server and database text boxes as they read now, for
            // example "Ready: srv/Sales [Custom SQL] (12 columns)".
            SelectedFileLabel.Text = $"Ready: {server}/{db} [Custom SQL] ({_availableColumns.Count} columns)";

            // Enable Step 2
            Step2Border.Opacity = 1.0;
            Step2Border.IsEnabled = true;
            // Step 2 is enabled only after a query that returns at least one column.
            UpdateStepStates();
        }
    }

    #endregion

}
