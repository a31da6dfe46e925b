/*
 * Reports license or trial status in the window title when the window loads, then restores the
 * last saved session from the app state service: the chosen file, database or Google Sheets
 * source, its sheet or delimiter, column settings, threshold, output format, and any unfinished
 * review session. The constructor pulls each service from the service provider, and any of them
 * may come back null, so each method checks before use. Restore runs only after the license check
 * has finished, and _isInitializing stays true until both are done. ColumnConfigurationToState
 * copies every setting of a column configuration into the ColumnConfigState form that the app
 * state stores.
 */
namespace DalteTec.Desktop
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Kept after construction so RestoreReviewSessionStateAsync can resolve
        /// IReviewDatabaseService when it needs it, instead of at startup.
        /// </summary>
        private readonly System.IServiceProvider _serviceProvider;
        private readonly DalteTec.Desktop.Services.ILicenseClientService _licenseService;
        private readonly DalteTec.Desktop.Services.IAppStateService _appStateService;
        private readonly DalteTec.Desktop.Services.IMessageService _messageService;
        /// <summary>
        /// The current file source. LoadPreviousState fills these only when the saved file still
        /// exists on disk.
        /// </summary>
        private string _selectedFilePath;
        /// <summary>
        /// Source key, compared against "EXCEL", "CSV", "GOOGLESHEETS" and the database keys such
        /// as "SQLSERVER" and "SQLITE". It starts as Excel until a saved state says otherwise.
        /// </summary>
        private string _fileType = "EXCEL";
        private string _selectedSheet = "";
        private string _csvDelimiter = ",";
        private System.Collections.Generic.List<string> _availableColumns = new System.Collections.Generic.List<string>();
        private System.Collections.Generic.List<DalteTec.Desktop.Views.ColumnConfiguration> _columnConfigurations = new System.Collections.Generic.List<DalteTec.Desktop.Views.ColumnConfiguration>();
        /// <summary>
        /// True from construction until MainWindow_Loaded has run both the license check and the
        /// state restore.
        /// </summary>
        private bool _isInitializing = true;
        /// <summary>
        /// Set only when the saved results file is still present, which is also when the
        /// open-results button is shown.
        /// </summary>
        private string _lastResultsFilePath;
        private bool _hasResults;
        private string _sqlConnectionString;
        /// <summary>
        /// Each database source keeps its own selected table and custom query.
        /// RestoreDatabaseSettings fills each set independently, so saved values for several
        /// sources can be held at once.
        /// </summary>
        private string _sqlSelectedTable = "";
        private string _customSqlQuery;
        private string _pgConnectionString;
        private string _pgSelectedTable = "";
        private string _pgCustomSqlQuery;
        private string _accessFilePath;
        private string _accessSelectedTable = "";
        private string _accessCustomSqlQuery;
        private string _mySqlConnectionString;
        private string _mySqlSelectedTable = "";
        private string _mySqlCustomSqlQuery;
        private string _sqliteFilePath;
        private string _sqliteSelectedTable = "";
        private string _sqliteCustomSqlQuery;
        private string _odbcConnectionString;
        private string _odbcSelectedTable = "";
        private string _odbcCustomSqlQuery;
        private string _googleSheetsSpreadsheetUrl;
        private string _googleSheetsSelectedSheet = "";
        /// <summary>
        /// Starts as public. Restore sets it to AuthType == "Public", so any other saved auth
        /// value, including null, means not public.
        /// </summary>
        private bool _googleSheetsIsPublic = true;
        private string _googleSheetsCustomQuery;
        /// <summary>
        /// Holds a session id only when the saved session was found with status "in_progress".
        /// </summary>
        private string _currentReviewSessionId;
        private DalteTec.Desktop.Services.DuplicateFinderResult _lastDedupeResult;
        private System.Collections.Generic.List<DalteTec.DataAccess.Abstractions.DataRecord> _lastDedupeRecords;


        public MainWindow(System.IServiceProvider serviceProvider)
        {
            // Must run first so that the named controls exist before anything else touches them.
            InitializeComponent();

            _serviceProvider = serviceProvider;
            // GetService returns null for an unregistered service and the as cast yields null for
            // a wrong type, so all three fields may be null. The methods below return early or use
            // ?. for that case.
            _licenseService = serviceProvider.GetService(typeof(DalteTec.Desktop.Services.ILicenseClientService)) as DalteTec.Desktop.Services.ILicenseClientService;
            _appStateService = serviceProvider.GetService(typeof(DalteTec.Desktop.Services.IAppStateService)) as DalteTec.Desktop.Services.IAppStateService;
            _messageService = serviceProvider.GetService(typeof(DalteTec.Desktop.Services.IMessageService)) as DalteTec.Desktop.Services.IMessageService;
            // Startup work waits for Loaded, so it runs with the visual tree built and outside the
            // constructor, which cannot await.
            Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// An async void event handler. The two awaited methods run in order, so the title is
        /// settled before the saved session is applied. The flag is cleared only after both
        /// complete.
        /// </summary>
        private async void MainWindow_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            await this.UpdateLicenseStatus();
            await this.LoadPreviousState();
            _isInitializing = false;
        }

        /// <summary>
        /// Sets the title, the lock icon and an info line for one of three cases: a valid license,
        /// a trial with a known end date, or a trial with no date.
        /// </summary>
        private async System.Threading.Tasks.Task UpdateLicenseStatus()
        {
            if (this._licenseService == null)
                return;
            try
            {
                if (await this._licenseService.IsLicenseValidAsync())
                {
                    this.TitleLabel.Text = "SeltevanEcho - Licensed";
                    this.LockIcon.Content = (object)"🔓";
                    // With a valid license, the expiry date is only posted as a message and never
                    // shown in the title. With no date, the method ends quietly.
                    System.DateTime? nullable = await this._licenseService.GetLicenseExpirationDateAsync();
                    if (nullable.HasValue)
                    {
                        DalteTec.Desktop.Services.IMessageService? messageService = this._messageService;
                        if (messageService == null)
                            return;
                        messageService.AddInfo(string.Format("License expires: {0:MMMM dd, yyyy}", (object)nullable.Value));
                    }
                    else
                        return;
                }
                else
                {
                    // An invalid license is treated as trial mode, and the trial end date decides
                    // the title.
                    System.DateTime? nullable = await this._licenseService.GetTrialExpirationDateAsync();
                    if (nullable.HasValue)
                    {
                        // Days left compares dates only, so the time of day is ignored. For
                        // example, an end of tomorrow at 09:00 gives Date minus today = 1.0, which
                        // shows "1 days left". An end date of today or earlier gives 0 or less,
                        // which shows the expired title and a warning.
                        int num = (int)(nullable.GetValueOrDefault().Date - System.DateTime.Today).TotalDays;
                        this.TitleLabel.Text = num > 0 ? string.Format("SeltevanEcho - Trial ({0} days left)", (object)num) : "SeltevanEcho - Trial Expired";
                        if (num > 0)
                            this._messageService?.AddInfo(string.Format("Trial expires: {0:MMMM dd, yyyy}", (object)nullable.Value));
                        else
                            this._messageService?.AddWarning(string.Format("Trial expired: {0:MMMM dd, yyyy}", (object)nullable.Value));
                    }
                    else
                        this.TitleLabel.Text = "SeltevanEcho - Trial Mode";
                    // The locked icon is set for every trial outcome, including the case with no
                    // end date.
                    this.LockIcon.Content = (object)"🔒";
                }
            }
            catch (System.Exception ex)
            {
                // Any failure from the license service leaves a plain title and an error message.
                // The lock icon keeps whatever it had before.
                this.TitleLabel.Text = "SeltevanEcho";
                DalteTec.Desktop.Services.IMessageService? messageService = this._messageService;
                if (messageService == null)
                    return;
                messageService.AddError("Error checking license: " + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds the UI from the saved AppState in three phases: a file source (Excel or CSV),
        /// then database and Google Sheets settings, then the review session. Any exception ends
        /// the restore silently and leaves whatever was already applied.
        /// </summary>
        private async System.Threading.Tasks.Task LoadPreviousState()
        {
            if (this._appStateService == null)
                return;
            try
            {
                DalteTec.Desktop.Services.AppState state = await this._appStateService.GetStateAsync();
                if (state == null)
                    return;
                // The file phase runs only if the saved path still exists. For a moved or deleted
                // file it is skipped entirely, including the column settings, threshold and output
                // format.
                if (!string.IsNullOrEmpty(state.LastFilePath) && System.IO.File.Exists(state.LastFilePath))
                {
                    this._selectedFilePath = state.LastFilePath;
                    this._fileType = state.FileType;
                    this._selectedSheet = state.SelectedSheet;
                    this._csvDelimiter = state.CsvDelimiter;
                    // ToList makes a new list, so later edits to _availableColumns do not change
                    // the list held by the state object.
                    this._availableColumns = state.AvailableColumns.ToList();
                    if (this._fileType == "EXCEL")
                    {
                        this.DataSourceExcel.IsChecked = true;
                        this.ExcelConfigPanel.Visibility = System.Windows.Visibility.Visible;
                        this.CsvConfigPanel.Visibility = System.Windows.Visibility.Collapsed;
                        this.ExcelFilePathLabel.Text = System.IO.Path.GetFileName(state.LastFilePath);
                        try
                        {
                            // The workbook is opened only to list its sheet names, and it is
                            // disconnected before the using block disposes it.
                            using (DalteTec.DataAccess.Sources.ExcelDataSource dataSource = new DalteTec.DataAccess.Sources.ExcelDataSource(state.LastFilePath))
                            {
                                await dataSource.ConnectAsync();
                                System.Collections.Generic.IReadOnlyList<string> sheets = await dataSource.GetTablesAsync();
                                await dataSource.DisconnectAsync();
                                this.ExcelSheetComboBox.Items.Clear();
                                foreach (string sheet in sheets)
                                {
                                    System.Windows.Controls.ComboBoxItem comboBoxItem = new System.Windows.Controls.ComboBoxItem { Content = sheet, Tag = sheet };
                                    this.ExcelSheetComboBox.Items.Add(comboBoxItem);
                                    // Reselects the saved sheet by exact name. If that sheet no
                                    // longer exists, nothing is selected, but the ready label
                                    // below still shows the saved name.
                                    if (sheet == this._selectedSheet)
                                        comboBoxItem.IsSelected = true;
                                }
                                this.ExcelSheetComboBox.IsEnabled = true;
                            }
                        }
                        catch
                        {
                            // If the workbook cannot be read, the list is replaced by one disabled
                            // placeholder item. Step 2 is still enabled further down.
                            this.ExcelSheetComboBox.Items.Clear();
                            this.ExcelSheetComboBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "-- Error reading file --", IsSelected = true });
                            this.ExcelSheetComboBox.IsEnabled = false;
                        }
                        this.SelectedFileLabel.Text = "Ready: " + System.IO.Path.GetFileName(state.LastFilePath) + " - " + this._selectedSheet;
                    }
                    else if (this._fileType == "CSV")
                    {
                        this.DataSourceCsv.IsChecked = true;
                        this.ExcelConfigPanel.Visibility = System.Windows.Visibility.Collapsed;
                        this.CsvConfigPanel.Visibility = System.Windows.Visibility.Visible;
                        this.CsvFilePathLabel.Text = System.IO.Path.GetFileName(state.LastFilePath);
                        // Delimiter items are matched by their Tag string. If no tag matches the
                        // saved delimiter, the combo box keeps its current selection.
                        foreach (System.Windows.Controls.ComboBoxItem comboBoxItem in this.CsvDelimiterComboBox.Items)
                        {
                            if (comboBoxItem.Tag?.ToString() == this._csvDelimiter)
                            {
                                comboBoxItem.IsSelected = true;
                                break;
                            }
                        }
                        this.SelectedFileLabel.Text = "Ready: " + System.IO.Path.GetFileName(state.LastFilePath);
                    }
                    // Step 2 is opened for any existing saved file, whatever its type. A file type
                    // other than EXCEL or CSV changes neither panel but still reaches this point.
                    this.Step2Border.Opacity = 1.0;
                    this.Step2Border.IsEnabled = true;
                    // Column settings are restored only when some were saved. The summary labels
                    // change only when at least one of them is a search column; for example, 3
                    // search columns give "3 search column(s) configured".
                    if (state.ColumnConfigurations.Count > 0)
                    {
                        this._columnConfigurations = state.ColumnConfigurations.Select(ColumnConfigStateToColumnConfiguration).ToList();
                        System.Collections.Generic.List<DalteTec.Desktop.Views.ColumnConfiguration> searchColumns = this._columnConfigurations.Where(c => c.IsSearchColumn).ToList();
                        if (searchColumns.Count > 0)
                        {
                            this.ColumnsConfiguredLabel.Text = string.Format("{0} search column(s) configured", searchColumns.Count);
                            this.AdvancedOptionsLabel.Text = "Advanced options configured";
                        }
                    }
                    // Any output format other than "CSV", including null, falls back to Excel
                    // output.
                    this.ThresholdSlider.Value = state.SimilarityThreshold;
                    if (state.OutputFormat == "CSV")
                        this.OutputCsvRadio.IsChecked = true;
                    else
                        this.OutputExcelRadio.IsChecked = true;
                    this.IncludeExactMatchesCheckBox.IsChecked = state.IncludeExactMatches;
                    // Called after every value is in place, so the step states reflect the fully
                    // restored selection.
                    this.UpdateStepStates();
                }
                // Runs whether or not the file phase ran, so saved database fields are filled in
                // even when the last source was a file.
                this.RestoreDatabaseSettings(state);
                // A saved database source is ticked and its panel shown with the fields restored
                // above. _isInitializing is still set, so ticking it resets none of them.
                (System.Windows.Controls.RadioButton option, System.Windows.Controls.StackPanel panel) database = state.FileType switch
                {
                    "SQLSERVER" => (this.DataSourceSqlServer, this.SqlServerConfigPanel),
                    "POSTGRES" => (this.DataSourcePostgres, this.PostgresConfigPanel),
                    "ACCESS" => (this.DataSourceAccess, this.AccessConfigPanel),
                    "MYSQL" => (this.DataSourceMySql, this.MySqlConfigPanel),
                    "SQLITE" => (this.DataSourceSqlite, this.SqliteConfigPanel),
                    "ODBC" => (this.DataSourceOdbc, this.OdbcConfigPanel),
                    _ => default
                };
                // The default tuple has a null option, so file and Google Sheets types skip this
                // block.
                if (database.option != null)
                {
                    this._fileType = state.FileType;
                    database.option.IsChecked = true;
                    database.panel.Visibility = System.Windows.Visibility.Visible;
                }
                // Google Sheets is restored only with a non-empty saved URL.
                // RestoreDatabaseSettings has already set the same URL, sheet and auth fields, so
                // setting them again here gives the same values.
                if (state.FileType == "GOOGLESHEETS" && state.GoogleSheets != null && !string.IsNullOrEmpty(state.GoogleSheets.SpreadsheetUrl))
                {
                    this._fileType = "GOOGLESHEETS";
                    this._googleSheetsSpreadsheetUrl = state.GoogleSheets.SpreadsheetUrl;
                    this._googleSheetsSelectedSheet = state.GoogleSheets.SelectedSheet;
                    this._googleSheetsIsPublic = state.GoogleSheets.AuthType == "Public";
                    this._availableColumns = state.AvailableColumns.ToList();
                    this.DataSourceGoogleSheets.IsChecked = true;
                    this.GoogleSheetsConfigPanel.Visibility = System.Windows.Visibility.Visible;
                    this.ExcelConfigPanel.Visibility = System.Windows.Visibility.Collapsed;
                    this.CsvConfigPanel.Visibility = System.Windows.Visibility.Collapsed;
                    this.GoogleSheetsUrlTextBox.Text = state.GoogleSheets.SpreadsheetUrl;
                    this.GoogleSheetsConnectionStatusLabel.Text = "Previously connected - click to reconnect";
                    this.GoogleSheetsConnectionStatusLabel.Foreground = (System.Windows.Media.Brush)this.FindResource("TextSecondaryBrush");
                    // Only the saved sheet name is placed in the combo box. The full sheet list is
                    // not fetched here, which is why the status label asks the user to reconnect.
                    if (!string.IsNullOrEmpty(state.GoogleSheets.SelectedSheet))
                    {
                        this.GoogleSheetsSheetComboBox.Items.Clear();
                        this.GoogleSheetsSheetComboBox.Items.Add(new System.Windows.Controls.ComboBoxItem
                        {
                            Content = state.GoogleSheets.SelectedSheet,
                            Tag = state.GoogleSheets.SelectedSheet,
                            IsSelected = true
                        });
                        this.GoogleSheetsSheetComboBox.IsEnabled = true;
                        this.SelectedFileLabel.Text = "Ready: Google Sheets - " + state.GoogleSheets.SelectedSheet;
                    }
                    // Unlike the file phase, Step 2 opens here only when column names were saved.
                    // After that it repeats the same column, threshold and output restore.
                    if (this._availableColumns.Count > 0)
                    {
                        this.Step2Border.Opacity = 1.0;
                        this.Step2Border.IsEnabled = true;
                        if (state.ColumnConfigurations.Count > 0)
                        {
                            this._columnConfigurations = state.ColumnConfigurations.Select(ColumnConfigStateToColumnConfiguration).ToList();
                            System.Collections.Generic.List<DalteTec.Desktop.Views.ColumnConfiguration> searchColumns = this._columnConfigurations.Where(c => c.IsSearchColumn).ToList();
                            if (searchColumns.Count > 0)
                            {
                                this.ColumnsConfiguredLabel.Text = string.Format("{0} search column(s) configured", searchColumns.Count);
                                this.AdvancedOptionsLabel.Text = "Advanced options configured";
                            }
                        }
                        this.ThresholdSlider.Value = state.SimilarityThreshold;
                        if (state.OutputFormat == "CSV")
                            this.OutputCsvRadio.IsChecked = true;
                        else
                            this.OutputExcelRadio.IsChecked = true;
                        this.IncludeExactMatchesCheckBox.IsChecked = state.IncludeExactMatches;
                        this.UpdateStepStates();
                    }
                }
                // The review session is restored last for every source type, but it is never
                // reached if an earlier step threw.
                await this.RestoreReviewSessionStateAsync(state);
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Shows the last results file and reopens an unfinished review session. A session whose
        /// status is "completed" is dropped from the saved state. Errors are ignored.
        /// </summary>
        private async System.Threading.Tasks.Task RestoreReviewSessionStateAsync(DalteTec.Desktop.Services.AppState state)
        {
            try
            {
                // The open-results button appears only if the results file still exists.
                if (!string.IsNullOrEmpty(state.LastResultsFilePath) && System.IO.File.Exists(state.LastResultsFilePath))
                {
                    this._lastResultsFilePath = state.LastResultsFilePath;
                    this.BtnOpenResults.Visibility = System.Windows.Visibility.Visible;
                }
                if (!string.IsNullOrEmpty(state.LastReviewSessionId))
                {
                    // Resolved on demand. If no review database service is registered, the saved
                    // session id is left untouched.
                    DalteTec.Desktop.Services.IReviewDatabaseService service = this._serviceProvider.GetService(typeof(DalteTec.Desktop.Services.IReviewDatabaseService)) as DalteTec.Desktop.Services.IReviewDatabaseService;
                    if (service != null)
                    {
                        DalteTec.Desktop.Models.ReviewSession session = await service.GetSessionAsync(state.LastReviewSessionId);
                        // Only "in_progress" reopens a session. A missing session or any other
                        // status except "completed" leaves the id in the saved state.
                        if (session != null && session.Status == "in_progress")
                        {
                            this._currentReviewSessionId = state.LastReviewSessionId;
                            this.BtnReviewDuplicates.Visibility = System.Windows.Visibility.Visible;
                            this.ResultsPanel.Visibility = System.Windows.Visibility.Visible;
                            DalteTec.Desktop.Models.ReviewProgress progress = await service.GetProgressAsync(state.LastReviewSessionId);
                            // For example, NeedsReviewCount 12 and GroupsReviewed 5 give "Previous
                            // session: 12 groups to review (5 reviewed)...".
                            this.ResultsSummaryLabel.Text = string.Format("Previous session: {0} groups to review ({1} reviewed). Click 'Review Duplicates' to continue.", session.NeedsReviewCount, progress.GroupsReviewed);
                            // The "g" format gives the current culture's short date and short
                            // time.
                            this._messageService?.AddInfo("Restored review session from " + session.CreatedAt.ToString("g"));
                        }
                        else if (session != null && session.Status == "completed")
                        {
                            // Changes the same state object passed in from LoadPreviousState and
                            // saves all of it, so the next start does not look the finished
                            // session up again.
                            state.LastReviewSessionId = null;
                            if (this._appStateService != null)
                                await this._appStateService.SaveStateAsync(state);
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Reads the current saved state, or a new empty one if none exists, so that only the
        /// review session id and the results path are cleared. Every other saved field is kept.
        /// Failures are ignored.
        /// </summary>
        private async System.Threading.Tasks.Task ClearPersistedReviewSessionAsync()
        {
            try
            {
                if (this._appStateService != null)
                {
                    // The ?? applies to the awaited result, so a null state from the service is
                    // replaced with a fresh AppState before the two fields are cleared.
                    DalteTec.Desktop.Services.AppState state = await this._appStateService.GetStateAsync() ?? new DalteTec.Desktop.Services.AppState();
                    state.LastReviewSessionId = null;
                    state.LastResultsFilePath = null;
                    await this._appStateService.SaveStateAsync(state);
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Copies each saved source section into its text boxes and fields, skipping sections that
        /// are null. It never ticks a source or shows a panel; LoadPreviousState does that
        /// afterwards.
        /// </summary>
        private void RestoreDatabaseSettings(DalteTec.Desktop.Services.AppState state)
        {
            if (state.SqlServer != null)
            {
                this.SqlServerNameTextBox.Text = state.SqlServer.ServerName;
                this.SqlDatabaseTextBox.Text = state.SqlServer.DatabaseName;
                this._sqlSelectedTable = state.SqlServer.SelectedTable;
                this._customSqlQuery = state.SqlServer.CustomSqlQuery;
                // The auth type is matched by item Tag. If nothing matches, the current selection
                // stays.
                foreach (System.Windows.Controls.ComboBoxItem comboBoxItem in this.SqlAuthTypeComboBox.Items)
                {
                    if (comboBoxItem.Tag?.ToString() == state.SqlServer.AuthType)
                    {
                        comboBoxItem.IsSelected = true;
                        break;
                    }
                }
                this.SqlUsernameTextBox.Text = state.SqlServer.Username;
            }
            if (state.PostgreSql != null)
            {
                this.PgHostTextBox.Text = state.PostgreSql.Host;
                this.PgPortTextBox.Text = state.PostgreSql.Port;
                this.PgDatabaseTextBox.Text = state.PostgreSql.Database;
                this.PgUsernameTextBox.Text = state.PostgreSql.Username;
                this._pgSelectedTable = state.PostgreSql.SelectedTable;
                this._pgCustomSqlQuery = state.PostgreSql.CustomSqlQuery;
            }
            // Access and SQLite need a non-empty path. The path, table and query are kept even if
            // the file is gone, but the file-name label is set only when the file exists.
            if (state.Access != null && !string.IsNullOrEmpty(state.Access.FilePath))
            {
                this._accessFilePath = state.Access.FilePath;
                this._accessSelectedTable = state.Access.SelectedTable;
                this._accessCustomSqlQuery = state.Access.CustomSqlQuery;
                if (System.IO.File.Exists(state.Access.FilePath))
                    this.AccessFilePathLabel.Text = System.IO.Path.GetFileName(state.Access.FilePath);
            }
            if (state.MySql != null)
            {
                this.MySqlHostTextBox.Text = state.MySql.Host;
                this.MySqlPortTextBox.Text = state.MySql.Port;
                this.MySqlDatabaseTextBox.Text = state.MySql.Database;
                this.MySqlUsernameTextBox.Text = state.MySql.Username;
                this._mySqlSelectedTable = state.MySql.SelectedTable;
                this._mySqlCustomSqlQuery = state.MySql.CustomSqlQuery;
            }
            if (state.Sqlite != null && !string.IsNullOrEmpty(state.Sqlite.FilePath))
            {
                this._sqliteFilePath = state.Sqlite.FilePath;
                this._sqliteSelectedTable = state.Sqlite.SelectedTable;
                this._sqliteCustomSqlQuery = state.Sqlite.CustomSqlQuery;
                if (System.IO.File.Exists(state.Sqlite.FilePath))
                    this.SqliteFilePathLabel.Text = System.IO.Path.GetFileName(state.Sqlite.FilePath);
            }
            if (state.Odbc != null)
            {
                this.OdbcConnectionStringTextBox.Text = state.Odbc.ConnectionString;
                this._odbcSelectedTable = state.Odbc.SelectedTable;
                this._odbcCustomSqlQuery = state.Odbc.CustomSqlQuery;
            }
            // Google Sheets is the last section, so returning early here skips nothing else.
            if (state.GoogleSheets == null)
                return;
            this.GoogleSheetsUrlTextBox.Text = state.GoogleSheets.SpreadsheetUrl;
            this._googleSheetsSpreadsheetUrl = state.GoogleSheets.SpreadsheetUrl;
            this._googleSheetsSelectedSheet = state.GoogleSheets.SelectedSheet;
            this._googleSheetsIsPublic = state.GoogleSheets.AuthType == "Public";
        }

        /// <summary>
        /// Copies each column setting field by field into its saved form. A property not listed
        /// here is not persisted.
        /// </summary>
        private static DalteTec.Desktop.Services.ColumnConfigState ColumnConfigurationToState(DalteTec.Desktop.Views.ColumnConfiguration config)
        {
            return new DalteTec.Desktop.Services.ColumnConfigState()
            {
                ColumnName = config.ColumnName,
                IsSearchColumn = config.IsSearchColumn,
                IsOutput = config.IsOutput,
                IsMatchOnly = config.IsMatchOnly,
                FilterPattern = config.FilterPattern,
                CharsToMatch = config.CharsToMatch,
                UsePhoneticMatch = config.UsePhoneticMatch,
                EquateSynonyms = config.EquateSynonyms,
                EquateAddressAbbreviations = config.EquateAddressAbbreviations,
                RemoveTitles = config.RemoveTitles,
                RemovePunctuation = config.RemovePunctuation,
                RemoveArticles = config.RemoveArticles,
                RemoveCustom = config.RemoveCustom,
                RemoveBlanks = config.RemoveBlanks,
                RemoveConsecutiveBlanks = config.RemoveConsecutiveBlanks,
                RemoveNumerics = config.RemoveNumerics,
                RemoveNonNumerics = config.RemoveNonNumerics,
                CaseSensitive = config.CaseSensitive,
                IgnoreWordOrder = config.IgnoreWordOrder,
                Weight = config.Weight
            };
        }
    }
}
