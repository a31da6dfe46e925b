/*
 * Lets the user pick a SQLite file, an ODBC connection string or a Google Sheets spreadsheet as
 * the data source, list its tables or sheets, and read the columns of a chosen table or of a
 * custom SQL query. Each source follows one path: a connect or load step fills a combo box and
 * records the source in shared fields such as _fileType and the source's path or connection
 * string. A selection handler then stores the chosen table and calls a column loader, which
 * replaces _availableColumns, clears _columnConfigurations and enables step 2.
 * OnConfigureColumnsClicked checks that the active source is connected, builds a display name and
 * opens the column configuration dialog. UpdateStepStates enables the later steps only once a
 * search column exists.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DalteTec.Desktop.Models;
using DalteTec.Desktop.Services;
using DalteTec.DataAccess.Sources;
using DalteTec.Desktop.Views;
using Microsoft.Win32;

namespace DalteTec.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Load and connect to SQLite database
    /// </summary>
    private async Task LoadSqliteFile(string filePath)
    {
        // The path and _fileType are stored before the file is opened. On failure the catch resets
        // only the path to null and leaves _fileType as SQLITE, so OnConfigureColumnsClicked then
        // reports that no SQLite database is selected.
        try
        {
            _sqliteFilePath = filePath;
            _fileType = "SQLITE";
            
            SqliteFilePathLabel.Text = Path.GetFileName(filePath);
            
            // Connect and get tables
            using var dataSource = new SqliteDataSource(filePath);
            // The data source is open only long enough to list tables, and the using declaration
            // disposes it when the try block ends, including when ConnectAsync or GetTablesAsync
            // throws.
            await dataSource.ConnectAsync();
            var tables = await dataSource.GetTablesAsync();
            await dataSource.DisconnectAsync();
            
            // Clearing the list changes the selection and fires OnSqliteTableChanged, which
            // ignores a null selection and the placeholder, so refilling loads no columns by
            // itself.
            SqliteTableComboBox.Items.Clear();
            
            // Add placeholder
            SqliteTableComboBox.Items.Add(new ComboBoxItem { Content = "-- Select a table --" });
            
            foreach (var table in tables)
            {
                SqliteTableComboBox.Items.Add(new ComboBoxItem { Content = table });
            }
            
            // Selecting the placeholder at index 0 makes the user pick a table before any columns
            // are read; a file with 3 tables gives a list of 4 items and a label that reports 3.
            SqliteTableComboBox.SelectedIndex = 0;
            SqliteTableComboBox.IsEnabled = true;
            BtnSqliteCustomSql.IsEnabled = true;
            
            SqliteConnectionStatusLabel.Text = $"Loaded! Found {tables.Count} tables/views.";
            SqliteConnectionStatusLabel.Foreground = (SolidColorBrush)FindResource("SuccessBrush");
        }
        catch (Exception ex)
        {
            // Only the path is reset on error; the combo box and the custom SQL button keep
            // whatever state an earlier successful load gave them.
            SqliteConnectionStatusLabel.Text = $"Error: {ex.Message}";
            SqliteConnectionStatusLabel.Foreground = (SolidColorBrush)FindResource("DangerBrush");
            _sqliteFilePath = null;
        }
    }

    /// <summary>
    /// Runs on every selection change, including the programmatic ones made while the list is
    /// filled and when custom SQL sets the index to -1; only a real table name leads to a column
    /// load.
    /// </summary>
    private async void OnSqliteTableChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SqliteTableComboBox.SelectedItem is ComboBoxItem item)
        {
            var selectedTable = item.Content?.ToString();
            // The placeholder is told apart from table names only by its leading '--', so any item
            // whose text starts with '--' is skipped the same way.
            if (!string.IsNullOrEmpty(selectedTable) && !selectedTable.StartsWith("--"))
            {
                _sqliteSelectedTable = selectedTable;
                _sqliteCustomSqlQuery = null; // Clear custom SQL when table is selected
                // The custom query is cleared first because OnConfigureColumnsClicked names the
                // source after the table only when that query is empty.
                await LoadColumnsFromSqlite();
            }
        }
    }

    /// <summary>
    /// Opens the SQL editor for the loaded SQLite file and, when a query is confirmed, uses the
    /// editor's result columns in place of a table's columns.
    /// </summary>
    private void OnSqliteCustomSqlClicked(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_sqliteFilePath))
        {
            MessageBox.Show("Please select a SQLite database first.", "No File Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The editor receives a connection string built from the stored path, because
        // SqlEditorWindow takes a connection string for every database type. The builder quotes a
        // path containing ';' or '='.
        var connectionString = new System.Data.Common.DbConnectionStringBuilder { ["Data Source"] = _sqliteFilePath }.ConnectionString;
        // The last confirmed query is passed back in, so reopening the editor starts from it; it
        // is null after a table has been picked.
        var sqlEditor = new SqlEditorWindow(connectionString, _sqliteCustomSqlQuery, SqlEditorDatabaseType.Sqlite);
        sqlEditor.Owner = this;
        
        // Columns are taken only when the dialog returns true and QueryConfirmed is set; closing
        // it any other way leaves the earlier table or query in place.
        if (sqlEditor.ShowDialog() == true && sqlEditor.QueryConfirmed)
        {
            _sqliteCustomSqlQuery = sqlEditor.SqlQuery;
            _availableColumns = sqlEditor.Columns.ToList();
            _sqliteSelectedTable = ""; // Clear table selection since we're using custom SQL
            
            // Clear the table combo selection
            SqliteTableComboBox.SelectedIndex = -1;
            
            // With no columns the method stops before the configuration reset below, so this query
            // does not enable step 2.
            if (_availableColumns.Count == 0)
            {
                MessageBox.Show("No columns found in the query result.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            // Column settings are cleared because _availableColumns has just been replaced, and
            // the two labels that summarise those settings are blanked with them.
            _columnConfigurations.Clear();
            ColumnsConfiguredLabel.Text = "";
            AdvancedOptionsLabel.Text = "";
            SelectedFileLabel.Text = $"Ready: {Path.GetFileName(_sqliteFilePath)} [Custom SQL] ({_availableColumns.Count} columns)";
            
            Step2Border.Opacity = 1.0;
            Step2Border.IsEnabled = true;
            // UpdateStepStates sees the emptied _columnConfigurations and so disables steps 3 to 5
            // until columns are configured again.
            UpdateStepStates();
        }
    }
    
    /// <summary>
    /// Reads the selected table's columns off the UI thread and makes them the working column set,
    /// resetting the configuration and enabling step 2.
    /// </summary>
    private async Task LoadColumnsFromSqlite()
    {
        try
        {
            // This return sits inside the try, so the finally still calls HideDataSourceLoading
            // even though the loading display was never shown.
            if (string.IsNullOrEmpty(_sqliteFilePath) || string.IsNullOrEmpty(_sqliteSelectedTable))
                return;

            // The loading display is awaited before the work starts, and HideDataSourceLoading in
            // the finally removes it on every path after this point.
            await ShowDataSourceLoadingAsync("Reading SQLite columns...");
            // Copying the fields into locals means the background task uses the file and table
            // chosen at this moment, even if a later selection changes the fields while it runs.
            var filePath = _sqliteFilePath;
            var tableName = _sqliteSelectedTable;
            // Task.Run moves connecting and reading columns off the UI thread; the await resumes
            // on the UI context, so the control updates below run on the UI thread.
            var columns = await Task.Run(async () =>
            {
                using var dataSource = new SqliteDataSource(filePath);
                await dataSource.ConnectAsync();
                var cols = await dataSource.GetColumnsAsync(tableName);
                await dataSource.DisconnectAsync();
                return cols;
            });
            
            // ToList makes the list that OnConfigureColumnsClicked later hands to the
            // configuration window.
            _availableColumns = columns.ToList();
            
            if (_availableColumns.Count == 0)
            {
                MessageBox.Show("No columns found in the selected table.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            _columnConfigurations.Clear();
            ColumnsConfiguredLabel.Text = "";
            AdvancedOptionsLabel.Text = "";
            // For a file C:\data\shop.db and a table orders with 5 columns the label reads "Ready:
            // shop.db.orders (5 columns)".
            SelectedFileLabel.Text = $"Ready: {Path.GetFileName(_sqliteFilePath)}.{_sqliteSelectedTable} ({_availableColumns.Count} columns)";
            
            Step2Border.Opacity = 1.0;
            Step2Border.IsEnabled = true;
            UpdateStepStates();
        }
        catch (Exception ex)
        {
            // A failure while connecting or reading leaves _availableColumns and the
            // configurations as they were, because they are replaced only after the read succeeds.
            ShowError("Error", $"Error reading table columns: {ex.Message}");
        }
        finally
        {
            HideDataSourceLoading();
        }
    }

    /// <summary>
    /// Tests the typed connection string by listing tables and, on success, keeps it as the active
    /// ODBC source and fills the table list.
    /// </summary>
    private async void OnTestOdbcConnectionClicked(object sender, RoutedEventArgs e)
    {
        // Surrounding whitespace is trimmed, so a string of only spaces counts as empty and is
        // rejected before any connection attempt.
        var connectionString = OdbcConnectionStringTextBox.Text.Trim();
        
        if (string.IsNullOrEmpty(connectionString))
        {
            OdbcConnectionStatusLabel.Text = "Connection string is required.";
            OdbcConnectionStatusLabel.Foreground = (SolidColorBrush)FindResource("DangerBrush");
            return;
        }

        // The button stays disabled while connecting so that a second click cannot start another
        // attempt; the finally re-enables it after success or failure.
        BtnTestOdbcConnection.IsEnabled = false;
        OdbcConnectionStatusLabel.Text = "Connecting...";
        OdbcConnectionStatusLabel.Foreground = (SolidColorBrush)FindResource("TextSecondaryBrush");

        try
        {
            // The string and _fileType are set before the connection is tried. On failure the
            // catch resets the string to null but leaves _fileType as ODBC, so configuring columns
            // then asks the user to connect first.
            _odbcConnectionString = connectionString;
            _fileType = "ODBC";

            using var dataSource = new OdbcDataSource(_odbcConnectionString);
            await dataSource.ConnectAsync();
            var tables = await dataSource.GetTablesAsync();
            await dataSource.DisconnectAsync();

            // The list is refilled as for SQLite: a placeholder at index 0, whose '--' prefix
            // OnOdbcTableChanged skips, then one item per table or view.
            OdbcTableComboBox.Items.Clear();
            OdbcTableComboBox.Items.Add(new ComboBoxItem { Content = "-- Select a table or view --" });

            foreach (var table in tables)
            {
                OdbcTableComboBox.Items.Add(new ComboBoxItem { Content = table });
            }

            OdbcTableComboBox.SelectedIndex = 0;
            OdbcTableComboBox.IsEnabled = true;
            BtnOdbcCustomSql.IsEnabled = true;

            OdbcConnectionStatusLabel.Text = $"Connected! Found {tables.Count} tables/views.";
            OdbcConnectionStatusLabel.Foreground = (SolidColorBrush)FindResource("SuccessBrush");
        }
        catch (Exception ex)
        {
            OdbcConnectionStatusLabel.Text = $"Connection failed: {ex.Message}";
            OdbcConnectionStatusLabel.Foreground = (SolidColorBrush)FindResource("DangerBrush");
            // If an earlier connection filled the table list, picking from it now loads nothing,
            // because LoadColumnsFromOdbc returns when the string is null.
            _odbcConnectionString = null;
        }
        finally
        {
            BtnTestOdbcConnection.IsEnabled = true;
        }
    }

    /// <summary>
    /// Filters the same way as the SQLite handler: the placeholder and null selections, including
    /// the one made when custom SQL sets index -1, load nothing.
    /// </summary>
    private async void OnOdbcTableChanged(object sender, SelectionChangedEventArgs e)
    {
        if (OdbcTableComboBox.SelectedItem is ComboBoxItem item)
        {
            var selectedTable = item.Content?.ToString();
            if (!string.IsNullOrEmpty(selectedTable) && !selectedTable.StartsWith("--"))
            {
                _odbcSelectedTable = selectedTable;
                _odbcCustomSqlQuery = null;
                await LoadColumnsFromOdbc();
            }
        }
    }

    /// <summary>
    /// Follows the SQLite custom SQL flow, but the stored connection string goes to the editor
    /// unchanged because it already is one.
    /// </summary>
    private void OnOdbcCustomSqlClicked(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_odbcConnectionString))
        {
            MessageBox.Show("Please connect first.", "No Connection", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var sqlEditor = new SqlEditorWindow(_odbcConnectionString, _odbcCustomSqlQuery, SqlEditorDatabaseType.Odbc);
        sqlEditor.Owner = this;

        if (sqlEditor.ShowDialog() == true && sqlEditor.QueryConfirmed)
        {
            _odbcCustomSqlQuery = sqlEditor.SqlQuery;
            _availableColumns = sqlEditor.Columns.ToList();
            _odbcSelectedTable = "";
            OdbcTableComboBox.SelectedIndex = -1;

            if (_availableColumns.Count == 0)
            {
                MessageBox.Show("No columns found in the query result.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _columnConfigurations.Clear();
            ColumnsConfiguredLabel.Text = "";
            AdvancedOptionsLabel.Text = "";
            // A 4-column query gives "Ready: ODBC [Custom SQL] (4 columns)"; no file or server
            // name appears for ODBC.
            SelectedFileLabel.Text = $"Ready: ODBC [Custom SQL] ({_availableColumns.Count} columns)";

            Step2Border.Opacity = 1.0;
            Step2Border.IsEnabled = true;
            UpdateStepStates();
        }
    }

    /// <summary>
    /// Mirrors LoadColumnsFromSqlite with an OdbcDataSource, including the early return inside the
    /// try, the copied locals for the background task and the cleanup in the finally.
    /// </summary>
    private async Task LoadColumnsFromOdbc()
    {
        try
        {
            if (string.IsNullOrEmpty(_odbcConnectionString) || string.IsNullOrEmpty(_odbcSelectedTable))
                return;

            await ShowDataSourceLoadingAsync("Reading ODBC columns...");
            var connectionString = _odbcConnectionString;
            var tableName = _odbcSelectedTable;
            var columns = await Task.Run(async () =>
            {
                using var dataSource = new OdbcDataSource(connectionString);
                await dataSource.ConnectAsync();
                var cols = await dataSource.GetColumnsAsync(tableName);
                await dataSource.DisconnectAsync();
                return cols;
            });

            _availableColumns = columns.ToList();

            if (_availableColumns.Count == 0)
            {
                MessageBox.Show("No columns found in the selected table.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _columnConfigurations.Clear();
            ColumnsConfiguredLabel.Text = "";
            AdvancedOptionsLabel.Text = "";
            // A table Customers with 7 columns gives "Ready: ODBC.Customers (7 columns)".
            SelectedFileLabel.Text = $"Ready: ODBC.{_odbcSelectedTable} ({_availableColumns.Count} columns)";

            Step2Border.Opacity = 1.0;
            Step2Border.IsEnabled = true;
            UpdateStepStates();
        }
        catch (Exception ex)
        {
            ShowError("Error", $"Error reading table columns: {ex.Message}");
        }
        finally
        {
            HideDataSourceLoading();
        }
    }

    /// <summary>
    /// Connects to a spreadsheet without signing in, lists its sheets and makes it the active
    /// source; on failure the user is pointed to the sign-in path.
    /// </summary>
    private async void OnConnectGoogleSheetsPublicClicked(object sender, RoutedEventArgs e)
    {
        var spreadsheetUrl = GoogleSheetsUrlTextBox.Text.Trim();

        if (string.IsNullOrEmpty(spreadsheetUrl))
        {
            MessageBox.Show(
                "Please enter a Google Sheets URL.",
                "Validation Error",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Both connect buttons are disabled together so that a public attempt and a sign-in
        // attempt cannot overlap; the finally re-enables both.
        BtnConnectGoogleSheetsPublic.IsEnabled = false;
        BtnConnectGoogleSheetsOAuth.IsEnabled = false;
        GoogleSheetsConnectionStatusLabel.Text = "Connecting (public)...";
        GoogleSheetsConnectionStatusLabel.Foreground = (SolidColorBrush)FindResource("TextSecondaryBrush");

        try
        {
            var dataSource = GoogleSheetsDataSource.CreatePublic(spreadsheetUrl);
            await dataSource.ConnectAsync();
            var sheets = await dataSource.GetTablesAsync();
            // The spreadsheet name is read after connecting and before disconnecting, for use in
            // the status text below.
            var spreadsheetName = dataSource.Name;
            await dataSource.DisconnectAsync();

            // The URL, the access mode and _fileType are stored only after connecting succeeds, so
            // a failed attempt keeps the previous source active.
            _googleSheetsSpreadsheetUrl = spreadsheetUrl;
            _googleSheetsIsPublic = true;
            _fileType = "GOOGLESHEETS";

            GoogleSheetsSheetComboBox.Items.Clear();
            // Each item holds the sheet name in both Content and Tag; OnGoogleSheetsSheetChanged
            // reads Tag first and falls back to Content.
            foreach (var sheet in sheets)
            {
                GoogleSheetsSheetComboBox.Items.Add(new ComboBoxItem
                {
                    Content = sheet,
                    Tag = sheet
                });
            }

            GoogleSheetsSheetComboBox.IsEnabled = true;
            // There is no placeholder in this list, so selecting index 0 fires
            // OnGoogleSheetsSheetChanged and loads the first sheet's columns right away; the
            // previous sheet name is cleared so that a first sheet of the same name is read too.
            _googleSheetsSelectedSheet = "";
            GoogleSheetsSheetComboBox.SelectedIndex = 0;

            // A spreadsheet named Budget with 3 sheets shows "Connected (public) to 'Budget' - 3
            // sheet(s)".
            GoogleSheetsConnectionStatusLabel.Text =
                $"Connected (public) to '{spreadsheetName}' - {sheets.Count} sheet(s)";
            GoogleSheetsConnectionStatusLabel.Foreground = (SolidColorBrush)FindResource("SuccessBrush");
        }
        catch (Exception ex)
        {
            // The exception text goes only into the message box here, while the label points the
            // user to signing in.
            GoogleSheetsConnectionStatusLabel.Text = "Public access failed - try Sign in with Google";
            GoogleSheetsConnectionStatusLabel.Foreground = (SolidColorBrush)FindResource("DangerBrush");

            MessageBox.Show(
                "Could not access this spreadsheet publicly.\n\n" +
                "Make sure the sheet is shared publicly (Anyone with the link can view).\n\n" +
                "If this is a private sheet, use 'Sign in with Google' instead.\n\n" +
                $"Details: {ex.Message}",
                "Public Access Failed",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        finally
        {
            BtnConnectGoogleSheetsPublic.IsEnabled = true;
            BtnConnectGoogleSheetsOAuth.IsEnabled = true;
        }
    }

    /// <summary>
    /// Follows the public connect flow but signs in with OAuth credentials from
    /// GetGoogleOAuthCredentials, and shows any failure as an error rather than as a hint.
    /// </summary>
    private async void OnConnectGoogleSheetsOAuthClicked(object sender, RoutedEventArgs e)
    {
        var spreadsheetUrl = GoogleSheetsUrlTextBox.Text.Trim();

        if (string.IsNullOrEmpty(spreadsheetUrl))
        {
            MessageBox.Show(
                "Please enter a Google Sheets URL.",
                "Validation Error",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Get credentials - try environment variables first, then config file
        var (clientId, clientSecret) = GetGoogleOAuthCredentials();

        // The credentials are looked up on every click, so a changed config file is used on the
        // next sign-in unless both environment variables are set.
        BtnConnectGoogleSheetsPublic.IsEnabled = false;
        BtnConnectGoogleSheetsOAuth.IsEnabled = false;
        GoogleSheetsConnectionStatusLabel.Text = "Opening browser for sign-in...";
        GoogleSheetsConnectionStatusLabel.Foreground = (SolidColorBrush)FindResource("TextSecondaryBrush");

        try
        {
            var dataSource = GoogleSheetsDataSource.CreateWithOAuth(
                spreadsheetUrl,
                clientId,
                clientSecret);

            // The buttons stay disabled for however long ConnectAsync takes to finish or fail.
            await dataSource.ConnectAsync();
            var sheets = await dataSource.GetTablesAsync();
            var spreadsheetName = dataSource.Name;
            await dataSource.DisconnectAsync();

            _googleSheetsSpreadsheetUrl = spreadsheetUrl;
            _googleSheetsIsPublic = false;
            _fileType = "GOOGLESHEETS";

            GoogleSheetsSheetComboBox.Items.Clear();
            foreach (var sheet in sheets)
            {
                GoogleSheetsSheetComboBox.Items.Add(new ComboBoxItem
                {
                    Content = sheet,
                    Tag = sheet
                });
            }

            GoogleSheetsSheetComboBox.IsEnabled = true;
            // Cleared for the same reason as in the public handler, so selecting index 0 loads the
            // first sheet's columns even when its name matches the previous sheet.
            _googleSheetsSelectedSheet = "";
            GoogleSheetsSheetComboBox.SelectedIndex = 0;

            GoogleSheetsConnectionStatusLabel.Text =
                $"Connected to '{spreadsheetName}' - {sheets.Count} sheet(s)";
            GoogleSheetsConnectionStatusLabel.Foreground = (SolidColorBrush)FindResource("SuccessBrush");
        }
        catch (Exception ex)
        {
            GoogleSheetsConnectionStatusLabel.Text = $"Error: {ex.Message}";
            GoogleSheetsConnectionStatusLabel.Foreground = (SolidColorBrush)FindResource("DangerBrush");

            MessageBox.Show(
                $"Failed to connect: {ex.Message}",
                "Connection Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            BtnConnectGoogleSheetsPublic.IsEnabled = true;
            BtnConnectGoogleSheetsOAuth.IsEnabled = true;
        }
    }

    /// <summary>
    /// Gets Google OAuth credentials from environment variables or config file.
    /// </summary>
    private static (string clientId, string clientSecret) GetGoogleOAuthCredentials()
    {
        // Try environment variables first
        var clientId = Environment.GetEnvironmentVariable("ELDEDOR_GOOGLE_CLIENT_ID");
        // Both variables must be non-empty to be used; if only one is set, the pair is ignored and
        // the config file is tried.
        var clientSecret = Environment.GetEnvironmentVariable("ELDEDOR_GOOGLE_CLIENT_SECRET");

        if (!string.IsNullOrEmpty(clientId) && !string.IsNullOrEmpty(clientSecret))
        {
            return (clientId, clientSecret);
        }

        // Try config file
        try
        {
            // The file sits in a fixed folder under the current user's local application data
            // folder.
            var configPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Northwind Software", "EldeDor", "google_oauth.json");

            if (File.Exists(configPath))
            {
                var json = File.ReadAllText(configPath);
                // Deserialize runs with default options, so the JSON property names must match the
                // GoogleOAuthConfig property names exactly, including case.
                var config = JsonSerializer.Deserialize<GoogleOAuthConfig>(json);
                // As with the environment, a file that gives only one of the two values is passed
                // over in favour of the fallback.
                if (config != null && !string.IsNullOrEmpty(config.ClientId) && !string.IsNullOrEmpty(config.ClientSecret))
                {
                    return (config.ClientId, config.ClientSecret);
                }
            }
        }
        catch
        {
            // Ignore config file errors, fall back to built-in credentials
        }

        // Fall back to built-in credentials
        return (GoogleOAuthCredentials.GetClientId(), GoogleOAuthCredentials.GetClientSecret());
    }

    /// <summary>
    /// Runs on every sheet selection, including the index 0 set by the connect handlers and the
    /// null selection left when the list is cleared.
    /// </summary>
    private async void OnGoogleSheetsSheetChanged(object sender, SelectionChangedEventArgs e)
    {
        if (GoogleSheetsSheetComboBox.SelectedItem is ComboBoxItem item)
        {
            // Tag is preferred over Content, and both hold the sheet name in the items the connect
            // handlers build.
            var selectedSheet = item.Tag?.ToString() ?? item.Content?.ToString();
            // The sheet is reloaded only when the name differs from the last one loaded; the
            // connect handlers clear that name, so a new spreadsheet's first sheet is always read.
            if (!string.IsNullOrEmpty(selectedSheet) && selectedSheet != _googleSheetsSelectedSheet)
            {
                _googleSheetsSelectedSheet = selectedSheet;
                // Picking a sheet discards any custom query, as the SQLite and ODBC table handlers
                // do.
                _googleSheetsCustomQuery = null;
                await LoadGoogleSheetsColumns();
            }
        }
    }
    
    /// <summary>
    /// Checks the source named by _fileType, builds a display name for it and opens the column
    /// configuration window; saved settings replace _columnConfigurations.
    /// </summary>
    private void OnConfigureColumnsClicked(object sender, RoutedEventArgs e)
    {
        // For SQL Server, Postgres, Access, MySQL, SQLite, ODBC, and Google Sheets, we don't need a file path - just check connection strings
        if (_fileType == "SQLSERVER")
        {
            // Each branch checks only the field that marks its source as connected or loaded, and
            // does not check whether a table or query has been chosen.
            if (string.IsNullOrEmpty(_sqlConnectionString))
            {
                MessageBox.Show("Please connect to a database first.", "No Connection", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        else if (_fileType == "POSTGRES")
        {
            if (string.IsNullOrEmpty(_pgConnectionString))
            {
                MessageBox.Show("Please connect to a database first.", "No Connection", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        else if (_fileType == "ACCESS")
        {
            if (string.IsNullOrEmpty(_accessFilePath))
            {
                MessageBox.Show("Please select an Access database first.", "No File Selected", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        else if (_fileType == "MYSQL")
        {
            if (string.IsNullOrEmpty(_mySqlConnectionString))
            {
                MessageBox.Show("Please connect to a database first.", "No Connection", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        else if (_fileType == "SQLITE")
        {
            if (string.IsNullOrEmpty(_sqliteFilePath))
            {
                MessageBox.Show("Please select a SQLite database first.", "No File Selected", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        else if (_fileType == "ODBC")
        {
            if (string.IsNullOrEmpty(_odbcConnectionString))
            {
                MessageBox.Show("Please connect first.", "No Connection", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        else if (_fileType == "GOOGLESHEETS")
        {
            if (string.IsNullOrEmpty(_googleSheetsSpreadsheetUrl))
            {
                MessageBox.Show("Please connect to a Google Sheet first.", "No Connection", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        else
        {
            // File-based data sources (CSV, Excel)
            if (string.IsNullOrEmpty(_selectedFilePath))
            {
                // Any other _fileType, including one never set, is treated as a file source and
                // needs _selectedFilePath.
                MessageBox.Show("Please select a file first.", "No File Selected", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        
        // Create a display name for the data source
        string dataSourceName;
        // The name ends with the table when no custom query is stored and with [Custom SQL]
        // otherwise; server MAIN, database Sales and table Orders give "MAIN/Sales.Orders".
        if (_fileType == "SQLSERVER")
        {
            dataSourceName = string.IsNullOrEmpty(_customSqlQuery) 
                ? $"{SqlServerNameTextBox.Text}/{SqlDatabaseTextBox.Text}.{_sqlSelectedTable}"
                : $"{SqlServerNameTextBox.Text}/{SqlDatabaseTextBox.Text} [Custom SQL]";
        }
        else if (_fileType == "POSTGRES")
        {
            dataSourceName = string.IsNullOrEmpty(_pgCustomSqlQuery)
                ? $"{PgHostTextBox.Text}/{PgDatabaseTextBox.Text}.{_pgSelectedTable}"
                : $"{PgHostTextBox.Text}/{PgDatabaseTextBox.Text} [Custom SQL]";
        }
        else if (_fileType == "ACCESS")
        {
            dataSourceName = string.IsNullOrEmpty(_accessCustomSqlQuery)
                ? $"{Path.GetFileName(_accessFilePath)}.{_accessSelectedTable}"
                : $"{Path.GetFileName(_accessFilePath)} [Custom SQL]";
        }
        else if (_fileType == "MYSQL")
        {
            dataSourceName = string.IsNullOrEmpty(_mySqlCustomSqlQuery)
                ? $"{MySqlHostTextBox.Text}/{MySqlDatabaseTextBox.Text}.{_mySqlSelectedTable}"
                : $"{MySqlHostTextBox.Text}/{MySqlDatabaseTextBox.Text} [Custom SQL]";
        }
        else if (_fileType == "SQLITE")
        {
            // SQLite file shop.db with table orders gives "shop.db.orders", and with a custom
            // query "shop.db [Custom SQL]".
            dataSourceName = string.IsNullOrEmpty(_sqliteCustomSqlQuery)
                ? $"{Path.GetFileName(_sqliteFilePath)}.{_sqliteSelectedTable}"
                : $"{Path.GetFileName(_sqliteFilePath)} [Custom SQL]";
        }
        else if (_fileType == "ODBC")
        {
            dataSourceName = string.IsNullOrEmpty(_odbcCustomSqlQuery)
                ? $"ODBC.{_odbcSelectedTable}"
                : "ODBC [Custom SQL]";
        }
        else if (_fileType == "GOOGLESHEETS")
        {
            // A sheet named Q1 gives "Google Sheets - Q1".
            dataSourceName = $"Google Sheets - {_googleSheetsSelectedSheet}";
        }
        else
        {
            // File sources are named by the full stored path, not just the file name as for SQLite
            // and Access.
            dataSourceName = _selectedFilePath ?? "Unknown";
        }
        
        // An empty configuration list is passed as null, so the window gets existing settings only
        // when there are some; after any column reload the list is empty and null is passed.
        var existingConfigs = _columnConfigurations.Count > 0 ? _columnConfigurations : null;
        
        var configWindow = new ColumnConfigurationWindow(
            dataSourceName,
            _fileType,
            _availableColumns,
            existingConfigs);
        configWindow.Owner = this;
        
        // Settings change only when the dialog returns true and WasSaved is set; otherwise the
        // earlier configuration stays in force.
        if (configWindow.ShowDialog() == true && configWindow.WasSaved)
        {
            // Update configurations
            _columnConfigurations = configWindow.Columns.ToList();
            
            // Count search columns
            var searchColumns = _columnConfigurations.Where(c => c.IsSearchColumn).ToList();
            // Six configured columns of which 2 are search columns give "2 search column(s)
            // configured". The state is then saved without being awaited, so the handler returns
            // before the save finishes.
            ColumnsConfiguredLabel.Text = $"{searchColumns.Count} search column(s) configured";
            
            // Update step states
            UpdateStepStates();
            
            // Auto-save current state
            _ = SaveCurrentStateAsync();
        }
    }
    
    /// <summary>
    /// Steps 3 to 5 are enabled and fully opaque only while at least one configured column is a
    /// search column, and are otherwise disabled at half opacity; step 2 is enabled by the column
    /// loaders instead.
    /// </summary>
    private void UpdateStepStates()
    {
        // Any returns false for an empty list, so a fresh column load, which clears the
        // configurations, disables these steps.
        var hasSearchColumns = _columnConfigurations.Any(c => c.IsSearchColumn);
        
        Step3Border.Opacity = hasSearchColumns ? 1.0 : 0.5;
        Step3Border.IsEnabled = hasSearchColumns;
        
        Step4Border.Opacity = hasSearchColumns ? 1.0 : 0.5;
        Step4Border.IsEnabled = hasSearchColumns;
        
        Step5Border.Opacity = hasSearchColumns ? 1.0 : 0.5;
        Step5Border.IsEnabled = hasSearchColumns;
    }
}
