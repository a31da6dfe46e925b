/*
 * Handles the SQL Server connection test, saves the window's data-source choices, and loads the
 * column headers from a chosen Google Sheets tab. The connection test checks the form and builds a
 * connection string. It then opens a short-lived data source to list tables. Only when at least
 * one table exists does it store the connection string and make SQL Server the current source.
 * SaveCurrentStateAsync merges the window's fields and control values for every source into the
 * stored AppState, writes it back, and swallows any error. Column loading reads headers on a
 * worker thread, then rebuilds the column configurations, enables step two and starts a background
 * save.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using DalteTec.Core;
using DalteTec.Desktop.Services;
using DalteTec.Desktop.Views;

namespace DalteTec.Desktop
{
    public partial class MainWindow : Window
    {
        #region Event Handlers

        /// <summary>
        /// Validation failures show a warning and return before the button is disabled, so those
        /// paths never leave it disabled.
        /// </summary>
        private async void BtnTestSqlConnection_Click(object sender, RoutedEventArgs e)
        {
            var server = SqlServerNameTextBox.Text.Trim();
            var database = SqlDatabaseTextBox.Text.Trim();

            if (string.IsNullOrEmpty(server))
            {
                MessageBox.Show("Please enter a server name.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (string.IsNullOrEmpty(database))
            {
                MessageBox.Show("Please enter a database name.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Falls back to Windows authentication when nothing is selected or the selected item
            // has no Tag. Any other tag value takes the username and password branch.
            var authType = (SqlAuthTypeComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Windows";

            string connectionString;
            if (authType == "Windows")
            {
                // No credentials are read on this path. Connect Timeout=10 caps the wait at ten
                // seconds, the same as in the other branch.
                connectionString = $"Server={server};Database={database};Integrated Security=True;TrustServerCertificate=True;Connect Timeout=10;";
            }
            else
            {
                var username = SqlUsernameTextBox.Text.Trim();
                // The password is taken exactly as typed, without trimming, unlike the other
                // fields. An empty password is not rejected.
                var password = SqlPasswordBox.Password;

                if (string.IsNullOrEmpty(username))
                {
                    MessageBox.Show("Please enter a username.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // DbConnectionStringBuilder quotes values as needed, so a password containing ';'
                // or '=' stays one value.
                connectionString = new System.Data.Common.DbConnectionStringBuilder
                {
                    ["Server"] = server,
                    ["Database"] = database,
                    ["User Id"] = username,
                    ["Password"] = password,
                    ["TrustServerCertificate"] = "True",
                    ["Connect Timeout"] = "10"
                }.ConnectionString;
            }

            // Disabled during the test so a second click cannot start a parallel attempt. The
            // finally block re-enables it on every exit, including the early return for zero
            // tables.
            BtnTestSqlConnection.IsEnabled = false;
            SqlConnectionStatusLabel.Text = "Connecting...";
            SqlConnectionStatusLabel.Foreground = (Brush)FindResource("TextSecondaryBrush");

            try
            {
                // The using declaration disposes the data source at the end of the try block even
                // when ConnectAsync or GetTablesAsync throws, in which case DisconnectAsync is
                // skipped.
                using var dataSource = new DalteTec.DataAccess.Sources.SqlServerDataSource(connectionString, $"{server}/{database}");
                await dataSource.ConnectAsync();
                var tables = await dataSource.GetTablesAsync();
                await dataSource.DisconnectAsync();

                // A connection with no tables is only reported as a warning. The previously stored
                // connection string, source type and table list are left untouched.
                if (tables.Count == 0)
                {
                    SqlConnectionStatusLabel.Text = "Connected, but no tables found.";
                    SqlConnectionStatusLabel.Foreground = (Brush)FindResource("WarningBrush");
                    return;
                }

                // Reached only with at least one table. Clearing _customSqlQuery means a query
                // kept from an earlier connection is not carried over to this one.
                _sqlConnectionString = connectionString;
                _fileType = "SQLSERVER";
                _customSqlQuery = null;

                SqlTableComboBox.Items.Clear();
                foreach (var table in tables)
                {
                    // The table name goes in both Content and Tag, the same way the auth combo
                    // box's Tag is read above.
                    SqlTableComboBox.Items.Add(new ComboBoxItem { Content = table, Tag = table });
                }
                SqlTableComboBox.IsEnabled = true;
                // Selects the first table as soon as the list is filled. The custom SQL button
                // becomes usable only after a successful test.
                SqlTableComboBox.SelectedIndex = 0;
                BtnCustomSql.IsEnabled = true;
                SqlConnectionStatusLabel.Text = $"Connected! {tables.Count} table(s)/view(s) found.";
                SqlConnectionStatusLabel.Foreground = (Brush)FindResource("SuccessBrush");
            }
            catch (Exception ex)
            {
                // On failure the table list is replaced with a disabled placeholder, but the
                // connection string and source type from any earlier successful test are kept.
                SqlConnectionStatusLabel.Text = $"Connection failed: {ex.Message}";
                SqlConnectionStatusLabel.Foreground = (Brush)FindResource("DangerBrush");
                SqlTableComboBox.Items.Clear();
                SqlTableComboBox.Items.Add(new ComboBoxItem { Content = "-- Connect to database first --", IsSelected = true });
                SqlTableComboBox.IsEnabled = false;
            }
            finally
            {
                BtnTestSqlConnection.IsEnabled = true;
            }
        }

        #endregion

        // === SAVE APP STATE ===

        private async Task SaveCurrentStateAsync()
        {
            if (_appStateService == null) return;
            try
            {
                // Starts from the stored state, or a fresh AppState if none comes back, so
                // properties not set below keep their stored values.
                var state = await _appStateService.GetStateAsync() ?? new AppState();
                state.LastFilePath = _selectedFilePath;
                state.FileType = _fileType;
                state.SelectedSheet = _selectedSheet;
                state.CsvDelimiter = _csvDelimiter;
                state.AvailableColumns = _availableColumns.ToList();
                state.ColumnConfigurations = _columnConfigurations.Select(ColumnConfigurationToState).ToList();
                // The cast truncates the slider value, so 84.7 is saved as 84.
                state.SimilarityThreshold = (int)ThresholdSlider.Value;
                // IsChecked is a bool?, so null counts as unchecked. Every case other than CSV
                // checked is stored as Excel.
                state.OutputFormat = OutputCsvRadio.IsChecked == true ? "CSV" : "Excel";
                state.IncludeExactMatches = IncludeExactMatchesCheckBox.IsChecked == true;

                // Server and database names are saved untrimmed. Only the username is saved, not
                // the password box.
                state.SqlServer = new SqlServerSettings
                {
                    ServerName = SqlServerNameTextBox.Text,
                    DatabaseName = SqlDatabaseTextBox.Text,
                    AuthType = (SqlAuthTypeComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Windows",
                    Username = SqlUsernameTextBox.Text,
                    SelectedTable = _sqlSelectedTable,
                    CustomSqlQuery = _customSqlQuery
                };

                state.PostgreSql = new PostgreSqlSettings
                {
                    Host = PgHostTextBox.Text,
                    Port = PgPortTextBox.Text,
                    Database = PgDatabaseTextBox.Text,
                    Username = PgUsernameTextBox.Text,
                    SelectedTable = _pgSelectedTable,
                    CustomSqlQuery = _pgCustomSqlQuery
                };

                // A null file path is saved as an empty string, here and for SQLite and the
                // spreadsheet URL.
                state.Access = new AccessSettings
                {
                    FilePath = _accessFilePath ?? "",
                    SelectedTable = _accessSelectedTable,
                    CustomSqlQuery = _accessCustomSqlQuery
                };

                state.MySql = new MySqlSettings
                {
                    Host = MySqlHostTextBox.Text,
                    Port = MySqlPortTextBox.Text,
                    Database = MySqlDatabaseTextBox.Text,
                    Username = MySqlUsernameTextBox.Text,
                    SelectedTable = _mySqlSelectedTable,
                    CustomSqlQuery = _mySqlCustomSqlQuery
                };

                state.Sqlite = new SqliteSettings
                {
                    FilePath = _sqliteFilePath ?? "",
                    SelectedTable = _sqliteSelectedTable,
                    CustomSqlQuery = _sqliteCustomSqlQuery
                };

                state.Odbc = new OdbcSettings
                {
                    ConnectionString = OdbcConnectionStringTextBox.Text,
                    SelectedTable = _odbcSelectedTable,
                    CustomSqlQuery = _odbcCustomSqlQuery
                };

                // The auth type comes from the public flag: true saves Public, false saves OAuth.
                state.GoogleSheets = new GoogleSheetsSettings
                {
                    SpreadsheetUrl = _googleSheetsSpreadsheetUrl ?? "",
                    AuthType = _googleSheetsIsPublic ? "Public" : "OAuth",
                    SelectedSheet = _googleSheetsSelectedSheet
                };

                // Any exception from reading, building or writing the state is swallowed by the
                // catch below, so a failed save shows no message.
                await _appStateService.SaveStateAsync(state);
            }
            catch { /* Don't let state saving crash the app */ }
        }

        #region Private Methods

        private async Task LoadGoogleSheetsColumns()
        {
            // Skips work while the window is initializing or before a sheet is picked. An empty
            // sheet tag or missing URL also returns before the loading overlay appears.
            if (_isInitializing || GoogleSheetsSheetComboBox.SelectedItem == null)
                return;

            _googleSheetsSelectedSheet = (GoogleSheetsSheetComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";
            if (string.IsNullOrEmpty(_googleSheetsSelectedSheet) || string.IsNullOrEmpty(_googleSheetsSpreadsheetUrl))
                return;

            try
            {
                await ShowDataSourceLoadingAsync("Reading Google Sheets columns...");
                GoogleSheetsConnectionStatusLabel.Text = "Loading columns...";

                // The fields are copied into locals so the background task uses the values as they
                // were when loading started, even if the fields change meanwhile.
                var spreadsheetId = _googleSheetsSpreadsheetUrl;
                var sheet = _googleSheetsSelectedSheet;
                var isPublic = _googleSheetsIsPublic;
                // Public sheets pass a pair of nulls instead of OAuth credentials. The third
                // argument to the loader tells it whether to authenticate.
                var credentials = isPublic ? (null, null) : GetGoogleOAuthCredentials();

                // Runs the four-argument overload on a worker thread so the UI stays responsive.
                // It returns the headers and the resolved input text shown in the ready label.
                var (headers, resolvedInput) = await Task.Run(() => LoadGoogleSheetsColumns(spreadsheetId, sheet, !isPublic, credentials));

                _availableColumns = headers.ToList();

                // With no headers, the warning appears and step two is left as it was, although
                // _availableColumns has already been replaced with the empty list.
                if (_availableColumns.Count == 0)
                {
                    MessageBox.Show("No columns found in the selected sheet.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Enable column configuration section
                Step2Border.Opacity = 1;
                Step2Border.IsEnabled = true;

                SelectedFileLabel.Text = $"Ready: {resolvedInput} - {_googleSheetsSelectedSheet} ({_availableColumns.Count} columns)";
                GoogleSheetsConnectionStatusLabel.Text = $"Ready - {_availableColumns.Count} column(s)";
                GoogleSheetsConnectionStatusLabel.Foreground = (Brush)FindResource("SuccessBrush");

                // Every header gets a fresh default configuration, which discards any
                // configurations made for the previous sheet.
                _columnConfigurations = _availableColumns.Select(c => new ColumnConfiguration { ColumnName = c }).ToList();
                UpdateStepStates();
                // The save starts without being awaited. Its own catch keeps failures from
                // surfacing here.
                _ = SaveCurrentStateAsync();
            }
            catch (Exception ex)
            {
                ShowError("Error", $"Error loading sheet: {ex.Message}");
                GoogleSheetsConnectionStatusLabel.Text = $"Error: {ex.Message}";
                GoogleSheetsConnectionStatusLabel.Foreground = (Brush)FindResource("DangerBrush");
            }
            finally
            {
                // Hides the overlay on success, on the no-columns return and after an error.
                HideDataSourceLoading();
            }
        }

        #endregion
    }
}
