/*
 * Lets the main window take its data source from SQL Server, PostgreSQL, Access, MySQL or SQLite,
 * and turns a chosen table or a custom query into the column list that the later steps work from.
 * For the server sources, a test-connection handler builds a connection string, lists the tables
 * into a combo box and stores the string. Picking a table then fires a selection handler that
 * loads that table's columns, while the custom SQL handlers take their columns straight from the
 * editor dialog. Every column load that finds columns replaces _availableColumns, clears
 * _columnConfigurations and the step-2 labels, writes a "Ready" summary, enables Step2Border and
 * calls UpdateStepStates. For PostgreSQL, Access and MySQL, choosing a table nulls that source's
 * custom query, and confirming a query empties its selected table.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using DalteTec.DataAccess.Sources;
using DalteTec.Desktop.Views;

namespace DalteTec.Desktop;

public partial class MainWindow
{
    #region Data Source Loading Methods

    /// <summary>
    /// Reads the columns of _sqlSelectedTable through _sqlConnectionString on a thread-pool thread,
    /// opening a fresh SqlServerDataSource only for this call. If the table has no columns,
    /// _availableColumns has already been replaced with the empty list when the warning appears,
    /// while the previous configurations and labels remain, because the clearing happens only after
    /// the count check.
    /// </summary>
    private async Task LoadColumnsFromSqlServer()
    {
        try
        {
            // This return sits inside the try, so the finally block still calls
            // HideDataSourceLoading even though ShowDataSourceLoadingAsync has not run yet.
            if (string.IsNullOrEmpty(_sqlConnectionString) || string.IsNullOrEmpty(_sqlSelectedTable))
                return;

            await ShowDataSourceLoadingAsync("Reading SQL Server columns...");

            // The fields are copied into locals before Task.Run, so the background lambda uses the
            // values current now even if a later selection reassigns the fields while it runs.
            var connectionString = _sqlConnectionString;
            var table = _sqlSelectedTable;

            // The connect, schema read and disconnect all run inside Task.Run, and the using
            // declaration disposes the source when the lambda ends. The await then resumes on the
            // calling context, where the window's controls are touched.
            var columns = await Task.Run(async () =>
            {
                using var dataSource = new SqlServerDataSource(connectionString, null);
                await dataSource.ConnectAsync();
                var cols = await dataSource.GetColumnsAsync(table);
                await dataSource.DisconnectAsync();
                return cols;
            });

            _availableColumns = columns.ToList();

            if (_availableColumns.Count == 0)
            {
                MessageBox.Show("No columns found in the selected table.", "Warning",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The old per-column settings describe the previous source's columns, so they and
            // their summary labels are wiped only once a non-empty column list exists.
            _columnConfigurations.Clear();
            ColumnsConfiguredLabel.Text = "";
            AdvancedOptionsLabel.Text = "";

            // The summary takes the server and database from the text boxes as they are now. For
            // example, server "srv", database "Sales" and table "Orders" with 12 columns give
            // "Ready: srv/Sales.Orders (12 columns)".
            var serverName = SqlServerNameTextBox.Text.Trim();
            var database = SqlDatabaseTextBox.Text.Trim();
            SelectedFileLabel.Text = $"Ready: {serverName}/{database}.{_sqlSelectedTable} ({_availableColumns.Count} columns)";

            // Step 2 is made fully opaque and enabled before UpdateStepStates runs, so that call
            // sees the unlocked state.
            Step2Border.Opacity = 1;
            Step2Border.IsEnabled = true;

            UpdateStepStates();
        }
        catch (Exception ex)
        {
            // A failure in connecting, reading the columns or disconnecting all end up here as one
            // error dialog, and the earlier column state stays in place.
            ShowError("Error", "Error reading table columns: " + ex.Message);
        }
        finally
        {
            HideDataSourceLoading();
        }
    }

    #endregion

    #region Data Source Setup — PostgreSQL
    /// <summary>
    /// Tests the PostgreSQL settings by connecting and listing the tables. Only a listing that
    /// returns at least one table stores the connection string, makes PostgreSQL the active source
    /// and fills the table combo box.
    /// </summary>
    private async void OnTestPgConnectionClicked(object sender, RoutedEventArgs e)
    {
        var host = PgHostTextBox.Text.Trim();
        var portText = PgPortTextBox.Text.Trim();
        var database = PgDatabaseTextBox.Text.Trim();
        var user = PgUsernameTextBox.Text.Trim();
        var password = PgPasswordBox.Password;

        // Only host and database are required; port, username and password pass through without
        // checks.
        if (string.IsNullOrEmpty(host))
        {
            MessageBox.Show("Please enter a host.", "Validation Error",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (string.IsNullOrEmpty(database))
        {
            MessageBox.Show("Please enter a database name.", "Validation Error",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Build Npgsql connection string
        var builder = new DbConnectionStringBuilder
        {
            ["Host"] = host,
            ["Port"] = portText,
            ["Database"] = database,
            ["Username"] = user,
            ["Password"] = password,
            ["Timeout"] = "10"
        };
        // The generic builder quotes any value that contains ';' or '=', so a password with those
        // characters stays inside its own key. Timeout is set to 10 for this test connection.
        string cs = builder.ConnectionString;

        // The button stays disabled for the whole attempt and is re-enabled in finally, so
        // repeated clicks cannot start overlapping tests.
        BtnTestPgConnection.IsEnabled = false;
        PgConnectionStatusLabel.Text = "Connecting...";
        PgConnectionStatusLabel.Foreground =
            (System.Windows.Media.Brush)FindResource("TextSecondaryBrush");

        try
        {
            // The using declaration disposes the source when the try block exits, including when
            // ConnectAsync or GetTablesAsync throws.
            using var dataSource = new PostgresDataSource(cs, $"{host}/{database}");
            await dataSource.ConnectAsync();
            var tables = await dataSource.GetTablesAsync();
            await dataSource.DisconnectAsync();

            // With zero tables nothing is stored and the combo box keeps its previous items, so
            // _pgConnectionString still holds whatever an earlier successful test saved.
            if (tables.Count == 0)
            {
                PgConnectionStatusLabel.Text = "Connected, but no tables found.";
                PgConnectionStatusLabel.Foreground =
                    (System.Windows.Media.Brush)FindResource("WarningBrush");
                return;
            }

            // The string is stored only after a listing succeeded. _fileType marks PostgreSQL as
            // the active source, and any earlier custom query is dropped.
            _pgConnectionString = cs;
            _fileType = "POSTGRES";
            _pgCustomSqlQuery = null;
            // Each item carries the table name in Tag, which OnPgTableChanged reads. Setting
            // SelectedIndex to 0 raises SelectionChanged, which loads the first table's columns
            // right away unless _isInitializing is set.
            PgTableComboBox.Items.Clear();
            foreach (var t in tables)
                PgTableComboBox.Items.Add(new ComboBoxItem { Content = t, Tag = t });
            PgTableComboBox.IsEnabled = true;
            PgTableComboBox.SelectedIndex = 0;

            BtnPgCustomSql.IsEnabled = true;
            PgConnectionStatusLabel.Text = $"Connected! {tables.Count} table(s)/view(s) found.";
            PgConnectionStatusLabel.Foreground =
                (System.Windows.Media.Brush)FindResource("SuccessBrush");
        }
        catch (Exception ex)
        {
            PgConnectionStatusLabel.Text = "Connection failed: " + ex.Message;
            PgConnectionStatusLabel.Foreground =
                (System.Windows.Media.Brush)FindResource("DangerBrush");
            // The placeholder has no Tag, so OnPgTableChanged ignores it and no column load is
            // attempted.
            PgTableComboBox.Items.Clear();
            PgTableComboBox.Items.Add(new ComboBoxItem { Content = "-- Connect to database first --", IsSelected = true });
            PgTableComboBox.IsEnabled = false;
        }
        finally
        {
            BtnTestPgConnection.IsEnabled = true;
        }
    }

    /// <summary>
    /// Turns a combo box pick into a column load. It ignores changes during initialization,
    /// deselection (a null SelectedItem) and placeholder items without a Tag.
    /// </summary>
    private async void OnPgTableChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing || PgTableComboBox.SelectedItem == null)
            return;

        if (PgTableComboBox.SelectedItem is not ComboBoxItem item ||
            item.Tag == null)
            return;

        // The ?? "" covers a Tag whose ToString returns null. An empty name then makes
        // LoadColumnsFromPostgres return before it shows the loading overlay.
        _pgSelectedTable = item.Tag.ToString() ?? "";
        _pgCustomSqlQuery = null;
        await LoadColumnsFromPostgres();
    }

    /// <summary>
    /// Opens the SQL editor on the stored PostgreSQL connection and, on confirmation, takes the
    /// query's result columns as the active column list in place of a table.
    /// </summary>
    private void OnPgCustomSqlClicked(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_pgConnectionString))
        {
            MessageBox.Show("Please connect to a database first.", "No Connection",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The current custom query is passed to the editor; it is null when a table was chosen
        // last.
        var sqlEditor = new SqlEditorWindow(_pgConnectionString, _pgCustomSqlQuery,
            SqlEditorDatabaseType.PostgreSql);
        sqlEditor.Owner = this;

        // The dialog result must be true and QueryConfirmed must be set. Closing the editor any
        // other way leaves every field unchanged.
        if (sqlEditor.ShowDialog() == true && sqlEditor.QueryConfirmed)
        {
            _pgCustomSqlQuery = sqlEditor.SqlQuery;
            _availableColumns = sqlEditor.Columns.ToList();
            // The table is emptied and then the combo box is deselected. SelectedIndex -1 raises
            // SelectionChanged with a null SelectedItem, which OnPgTableChanged ignores, so the
            // query just stored is not nulled again.
            _pgSelectedTable = "";
            PgTableComboBox.SelectedIndex = -1;

            // Unlike on the table path, the query is already stored here, and _availableColumns is
            // already empty, when this warning shows.
            if (_availableColumns.Count == 0)
            {
                MessageBox.Show("No columns found in the query result.", "Warning",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _columnConfigurations.Clear();
            ColumnsConfiguredLabel.Text = "";
            AdvancedOptionsLabel.Text = "";

            var host = PgHostTextBox.Text.Trim();
            var database = PgDatabaseTextBox.Text.Trim();
            SelectedFileLabel.Text = $"Ready: {host}/{database} [Custom SQL] ({_availableColumns.Count} columns)";

            Step2Border.Opacity = 1;
            Step2Border.IsEnabled = true;

            UpdateStepStates();
        }
    }

    /// <summary>
    /// Runs the same steps as LoadColumnsFromSqlServer with PostgresDataSource and the _pg fields.
    /// It is reached from OnPgTableChanged, including the automatic selection of the first table
    /// after a successful test.
    /// </summary>
    private async Task LoadColumnsFromPostgres()
    {
        try
        {
            if (string.IsNullOrEmpty(_pgConnectionString) || string.IsNullOrEmpty(_pgSelectedTable))
                return;

            await ShowDataSourceLoadingAsync("Reading PostgreSQL columns...");

            var connectionString = _pgConnectionString;
            var table = _pgSelectedTable;

            var columns = await Task.Run(async () =>
            {
                using var dataSource = new PostgresDataSource(connectionString, null);
                await dataSource.ConnectAsync();
                var cols = await dataSource.GetColumnsAsync(table);
                await dataSource.DisconnectAsync();
                return cols;
            });

            _availableColumns = columns.ToList();

            if (_availableColumns.Count == 0)
            {
                MessageBox.Show("No columns found in the selected table.", "Warning",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _columnConfigurations.Clear();
            ColumnsConfiguredLabel.Text = "";
            AdvancedOptionsLabel.Text = "";

            var host = PgHostTextBox.Text.Trim();
            var database = PgDatabaseTextBox.Text.Trim();
            // For example, host "db1", database "shop" and table "orders" with 8 columns give
            // "Ready: db1/shop.orders (8 columns)".
            SelectedFileLabel.Text = $"Ready: {host}/{database}.{_pgSelectedTable} ({_availableColumns.Count} columns)";

            Step2Border.Opacity = 1;
            Step2Border.IsEnabled = true;

            UpdateStepStates();
        }
        catch (Exception ex)
        {
            ShowError("Error", "Error reading table columns: " + ex.Message);
        }
        finally
        {
            HideDataSourceLoading();
        }
    }
    #endregion

    #region Data Source Setup — MS Access
    /// <summary>
    /// Only a confirmed dialog loads the file; cancelling leaves the current Access state as it is.
    /// FilterIndex 1 starts the dialog on the .accdb/.mdb pattern.
    /// </summary>
    private async void OnBrowseAccessClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select Access Database",
            Filter = "Access Databases|*.accdb;*.mdb|All Files|*.*",
            FilterIndex = 1
        };

        if (dialog.ShowDialog() == true)
        {
            await LoadAccessFile(dialog.FileName);
        }
    }

    /// <summary>
    /// Records the chosen Access file and lists its tables into the combo box. Unlike the column
    /// loads, the connect and the listing are awaited directly here rather than inside Task.Run.
    /// </summary>
    private async Task LoadAccessFile(string filePath)
    {
        try
        {
            // The path, the source type and the query reset are set before the file is opened, so
            // they stay set even when opening fails.
            _accessFilePath = filePath;
            _fileType = "ACCESS";
            _accessCustomSqlQuery = null;
            AccessFilePathLabel.Text = Path.GetFileName(filePath);
            AccessConnectionStatusLabel.Text = "Loading...";
            AccessConnectionStatusLabel.Foreground =
                (System.Windows.Media.Brush)FindResource("TextSecondaryBrush");

            using var dataSource = new AccessDataSource(filePath, null);
            await dataSource.ConnectAsync();

            var tables = await dataSource.GetTablesAsync();

            await dataSource.DisconnectAsync();

            // The items are cleared only after the listing succeeded, so on failure the combo box
            // keeps the previous file's tables.
            AccessTableComboBox.Items.Clear();

            if (tables.Count == 0)
            {
                // The placeholder has no Tag, and the combo box is disabled, so no table change
                // can load columns from an empty database.
                AccessTableComboBox.Items.Add(new ComboBoxItem
                {
                    Content = "-- No tables found --",
                    IsSelected = true
                });
                AccessTableComboBox.IsEnabled = false;
                AccessConnectionStatusLabel.Text = "No tables found in database.";
                AccessConnectionStatusLabel.Foreground =
                    (System.Windows.Media.Brush)FindResource("WarningBrush");
                return;
            }

            foreach (var table in tables)
            {
                // Tag carries the name for OnAccessTableChanged. Setting SelectedIndex to 0 below
                // then loads the first table's columns.
                AccessTableComboBox.Items.Add(new ComboBoxItem
                {
                    Content = table,
                    Tag = table
                });
            }

            AccessTableComboBox.IsEnabled = true;
            AccessTableComboBox.SelectedIndex = 0;
            BtnAccessCustomSql.IsEnabled = true;

            AccessConnectionStatusLabel.Text = $"{tables.Count} table(s) found.";
            AccessConnectionStatusLabel.Foreground =
                (System.Windows.Media.Brush)FindResource("SuccessBrush");
        }
        catch (Exception ex)
        {
            // The failure is reported twice, as a dialog and in the status label, which keeps the
            // message after the dialog closes.
            ShowError("Error", "Error loading Access database: " + ex.Message);
            AccessConnectionStatusLabel.Text = "Error: " + ex.Message;
            AccessConnectionStatusLabel.Foreground =
                (System.Windows.Media.Brush)FindResource("DangerBrush");
        }
    }

    /// <summary>
    /// Applies the same guards as OnPgTableChanged: initialization, a null selection or a missing
    /// Tag skip the load.
    /// </summary>
    private async void OnAccessTableChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing || AccessTableComboBox.SelectedItem == null)
            return;

        if (AccessTableComboBox.SelectedItem is not ComboBoxItem item ||
            item.Tag == null)
            return;

        _accessSelectedTable = item.Tag.ToString() ?? "";
        _accessCustomSqlQuery = null;
        await LoadColumnsFromAccess();
    }

    private void OnAccessCustomSqlClicked(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_accessFilePath))
        {
            MessageBox.Show("Please select an Access database first.", "No File Selected",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Built from the stored path for the editor, which reads the path back from Data Source;
        // the builder quotes a path containing ';' or '='.
        var connectionString = new DbConnectionStringBuilder
        {
            ["Provider"] = "Microsoft.ACE.OLEDB.12.0",
            ["Data Source"] = _accessFilePath
        }.ConnectionString;
        // The editor gets the current Access query, or null when a table was chosen last.
        var sqlEditor = new SqlEditorWindow(connectionString, _accessCustomSqlQuery, SqlEditorDatabaseType.Access);
        sqlEditor.Owner = this;

        if (sqlEditor.ShowDialog() == true && sqlEditor.QueryConfirmed)
        {
            _accessCustomSqlQuery = sqlEditor.SqlQuery;
            _availableColumns = sqlEditor.Columns.ToList();
            _accessSelectedTable = "";
            // Deselecting yields a null SelectedItem, so OnAccessTableChanged returns early and
            // does not clear the query stored just above.
            AccessTableComboBox.SelectedIndex = -1;

            if (_availableColumns.Count == 0)
            {
                MessageBox.Show("No columns found in the query result.", "Warning",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _columnConfigurations.Clear();
            ColumnsConfiguredLabel.Text = "";
            AdvancedOptionsLabel.Text = "";
            // The summary names only the file, for example "Ready: sales.accdb [Custom SQL] (4
            // columns)".
            SelectedFileLabel.Text = $"Ready: {Path.GetFileName(_accessFilePath)} [Custom SQL] ({_availableColumns.Count} columns)";

            Step2Border.Opacity = 1;
            Step2Border.IsEnabled = true;
            UpdateStepStates();
        }
    }

    /// <summary>
    /// Reads the selected table's columns inside Task.Run with a fresh AccessDataSource opened from
    /// the file path, then applies the same reset and step-2 unlock as the other column loads.
    /// </summary>
    private async Task LoadColumnsFromAccess()
    {
        try
        {
            if (string.IsNullOrEmpty(_accessFilePath) || string.IsNullOrEmpty(_accessSelectedTable))
                return;

            await ShowDataSourceLoadingAsync("Reading Access columns...");

            // The path and table are copied into locals so the background lambda is unaffected if
            // the user picks another file or table meanwhile.
            var filePath = _accessFilePath;
            var table = _accessSelectedTable;

            var columns = await Task.Run(async () =>
            {
                using var dataSource = new AccessDataSource(filePath, null);
                await dataSource.ConnectAsync();
                var cols = await dataSource.GetColumnsAsync(table);
                await dataSource.DisconnectAsync();
                return cols;
            });

            _availableColumns = columns.ToList();

            if (_availableColumns.Count == 0)
            {
                MessageBox.Show("No columns found in the selected table.", "Warning",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _columnConfigurations.Clear();
            ColumnsConfiguredLabel.Text = "";
            AdvancedOptionsLabel.Text = "";
            // Path.GetFileName keeps the extension, so sales.accdb with table Orders and 5 columns
            // shows "Ready: sales.accdb.Orders (5 columns)".
            SelectedFileLabel.Text = $"Ready: {Path.GetFileName(_accessFilePath)}.{_accessSelectedTable} ({_availableColumns.Count} columns)";

            Step2Border.Opacity = 1;
            Step2Border.IsEnabled = true;

            UpdateStepStates();
        }
        catch (Exception ex)
        {
            ShowError("Error", "Error reading table columns: " + ex.Message);
        }
        finally
        {
            HideDataSourceLoading();
        }
    }
    #endregion

    #region Data Source Setup — MySQL
    /// <summary>
    /// Tests the MySQL settings and lists the tables and views. Validation problems appear in the
    /// status label rather than in a dialog.
    /// </summary>
    private async void OnTestMySqlConnectionClicked(object sender, RoutedEventArgs e)
    {
        var host = MySqlHostTextBox.Text.Trim();
        var port = MySqlPortTextBox.Text.Trim();
        var database = MySqlDatabaseTextBox.Text.Trim();
        var user = MySqlUsernameTextBox.Text.Trim();
        var password = MySqlPasswordBox.Password;

        if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(database))
        {
            MySqlConnectionStatusLabel.Text = "Host and database are required.";
            MySqlConnectionStatusLabel.Foreground =
                (System.Windows.Media.Brush)FindResource("DangerBrush");
            return;
        }

        BtnTestMySqlConnection.IsEnabled = false;
        MySqlConnectionStatusLabel.Text = "Connecting...";
        MySqlConnectionStatusLabel.Foreground =
            (System.Windows.Media.Brush)FindResource("TextSecondaryBrush");

        try
        {
            // The string and _fileType are assigned before connecting. The catch block nulls the
            // string again, but _fileType stays "MYSQL" after a failure.
            var builder = new DbConnectionStringBuilder
            {
                ["Server"] = host,
                ["Port"] = port,
                ["Database"] = database,
                ["User Id"] = user,
                ["Password"] = password
            };
            _mySqlConnectionString = builder.ConnectionString;
            _fileType = "MYSQL";

            using var dataSource = new MySqlDataSource(_mySqlConnectionString, null);
            await dataSource.ConnectAsync();
            var tables = await dataSource.GetTablesAsync();
            await dataSource.DisconnectAsync();

            // The list starts with a "--" placeholder and keeps each name in Content with no Tag.
            // SelectedIndex 0 selects that placeholder, so no columns load until the user picks a
            // table. With zero tables the placeholder is the only item and the status still
            // reports success.
            MySqlTableComboBox.Items.Clear();
            MySqlTableComboBox.Items.Add(new ComboBoxItem { Content = "-- Select a table or view --" });

            foreach (var t in tables)
            {
                MySqlTableComboBox.Items.Add(new ComboBoxItem { Content = t });
            }
            MySqlTableComboBox.SelectedIndex = 0;
            MySqlTableComboBox.IsEnabled = true;
            BtnMySqlCustomSql.IsEnabled = true;

            MySqlConnectionStatusLabel.Text = $"Connected! Found {tables.Count} tables/views.";
            MySqlConnectionStatusLabel.Foreground =
                (System.Windows.Media.Brush)FindResource("SuccessBrush");
        }
        catch (Exception ex)
        {
            MySqlConnectionStatusLabel.Text = "Connection failed: " + ex.Message;
            MySqlConnectionStatusLabel.Foreground =
                (System.Windows.Media.Brush)FindResource("DangerBrush");
            // With the string nulled, OnMySqlCustomSqlClicked and LoadColumnsFromMySql refuse to
            // run until a test succeeds.
            _mySqlConnectionString = null;
        }
        finally
        {
            BtnTestMySqlConnection.IsEnabled = true;
        }
    }

    /// <summary>
    /// Reads the name from Content and accepts only a non-empty string that does not start with
    /// "--". For example, "-- Select a table or view --" is skipped and "orders" loads. Unlike the
    /// other handlers, this one does not check _isInitializing.
    /// </summary>
    private async void OnMySqlTableChanged(object sender, SelectionChangedEventArgs e)
    {
        if (MySqlTableComboBox.SelectedItem is ComboBoxItem { Content: string tableName } &&
            !string.IsNullOrEmpty(tableName) &&
            !tableName.StartsWith("--"))
        {
            _mySqlSelectedTable = tableName;
            _mySqlCustomSqlQuery = null;
            await LoadColumnsFromMySql();
        }
    }

    private void OnMySqlCustomSqlClicked(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_mySqlConnectionString))
        {
            MessageBox.Show("Please connect to a database first.", "No Connection",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var sqlEditor = new SqlEditorWindow(_mySqlConnectionString, _mySqlCustomSqlQuery, SqlEditorDatabaseType.MySql);
        sqlEditor.Owner = this;

        if (sqlEditor.ShowDialog() == true && sqlEditor.QueryConfirmed)
        {
            _mySqlCustomSqlQuery = sqlEditor.SqlQuery;
            _availableColumns = sqlEditor.Columns.ToList();
            _mySqlSelectedTable = "";
            // SelectedIndex -1 leaves SelectedItem null, so OnMySqlTableChanged does not match and
            // the stored query survives.
            MySqlTableComboBox.SelectedIndex = -1;

            if (_availableColumns.Count == 0)
            {
                MessageBox.Show("No columns found in the query result.", "Warning",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _columnConfigurations.Clear();
            ColumnsConfiguredLabel.Text = "";
            AdvancedOptionsLabel.Text = "";
            // This summary uses the untrimmed text-box values, whereas the connection itself was
            // built from trimmed ones.
            SelectedFileLabel.Text = $"Ready: {MySqlHostTextBox.Text}/{MySqlDatabaseTextBox.Text} [Custom SQL] ({_availableColumns.Count} columns)";

            Step2Border.Opacity = 1;
            Step2Border.IsEnabled = true;

            UpdateStepStates();
        }
    }

    /// <summary>
    /// Loads the MySQL table's columns through a fresh MySqlDataSource inside Task.Run, with the
    /// same early return, the same empty-result warning and the same step-2 unlock as the other
    /// sources.
    /// </summary>
    private async Task LoadColumnsFromMySql()
    {
        try
        {
            if (string.IsNullOrEmpty(_mySqlConnectionString) || string.IsNullOrEmpty(_mySqlSelectedTable))
                return;

            await ShowDataSourceLoadingAsync("Reading MySQL columns...");

            // Snapshots the connection string and table before the background work, because a
            // failed connection test can null _mySqlConnectionString while this load runs.
            var connectionString = _mySqlConnectionString;
            var table = _mySqlSelectedTable;

            var columns = await Task.Run(async () =>
            {
                using var dataSource = new MySqlDataSource(connectionString, null);
                await dataSource.ConnectAsync();
                var cols = await dataSource.GetColumnsAsync(table);
                await dataSource.DisconnectAsync();
                return cols;
            });

            _availableColumns = columns.ToList();

            if (_availableColumns.Count == 0)
            {
                MessageBox.Show("No columns found in the selected table.", "Warning",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _columnConfigurations.Clear();
            ColumnsConfiguredLabel.Text = "";
            AdvancedOptionsLabel.Text = "";
            // For example, host "db1", database "shop" and table "orders" with 6 columns give
            // "Ready: db1/shop.orders (6 columns)".
            SelectedFileLabel.Text = $"Ready: {MySqlHostTextBox.Text}/{MySqlDatabaseTextBox.Text}.{_mySqlSelectedTable} ({_availableColumns.Count} columns)";

            Step2Border.Opacity = 1;
            Step2Border.IsEnabled = true;

            UpdateStepStates();
        }
        catch (Exception ex)
        {
            ShowError("Error", "Error reading table columns: " + ex.Message);
        }
        finally
        {
            HideDataSourceLoading();
        }
    }
    #endregion

    #region Data Source Setup — SQLite
    /// <summary>
    /// Passes the chosen path to LoadSqliteFile. The filter accepts .db, .sqlite, .sqlite3 and .db3
    /// first, with All Files as a fallback, and cancelling does nothing.
    /// </summary>
    private async void OnBrowseSqliteClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select SQLite Database",
            Filter = "SQLite Database|*.db;*.sqlite;*.sqlite3;*.db3|All Files|*.*",
            FilterIndex = 1
        };

        if (dialog.ShowDialog() == true)
        {
            await LoadSqliteFile(dialog.FileName);
        }
    }
    #endregion
}
