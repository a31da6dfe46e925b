/*
 * Builds the whole main window in code: a header row and five bordered steps (data source,
 * columns, matching options, output format, run), stacked inside a vertical scroll viewer.
 * InitializeComponent creates each control, stores it in the internal fields so other members of
 * the class can reach it, and wires events to handlers defined elsewhere in the class. Every
 * per-source settings panel starts collapsed, and nothing here makes one visible. Each data-source
 * radio's Checked event goes to OnDataSourceChanged. The file also formats durations as text and
 * loads a chosen CSV file with its delimiter.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using DalteTec.DataAccess;
using DalteTec.DataAccess.Sources;
using DalteTec.Desktop.Services;
using DalteTec.Desktop.Views;

namespace DalteTec.Desktop
{
    public partial class MainWindow : Window
    {
        internal TextBlock TitleLabel;
        internal Button LockIcon;

        /// <summary>
        /// The nine source radios share GroupName "DataSource", so checking one unchecks the rest.
        /// </summary>
        internal RadioButton DataSourceExcel;
        internal RadioButton DataSourceCsv;
        internal RadioButton DataSourceSqlServer;
        internal RadioButton DataSourcePostgres;
        internal RadioButton DataSourceAccess;
        internal RadioButton DataSourceMySql;
        internal RadioButton DataSourceSqlite;
        internal RadioButton DataSourceOdbc;
        internal RadioButton DataSourceGoogleSheets;

        /// <summary>
        /// Holds all ten settings panels in one stack; collapsed panels take no space, so only a
        /// visible one shows.
        /// </summary>
        internal Border DataSourceConfigPanel;

        internal StackPanel ExcelConfigPanel;
        internal TextBlock ExcelFilePathLabel;
        internal ComboBox ExcelSheetComboBox;

        internal StackPanel CsvConfigPanel;
        internal TextBlock CsvFilePathLabel;
        /// <summary>
        /// Each delimiter item keeps the real delimiter character in Tag, which LoadCsvFileAsync
        /// reads.
        /// </summary>
        internal ComboBox CsvDelimiterComboBox;

        internal StackPanel SqlServerConfigPanel;
        internal TextBox SqlServerNameTextBox;
        internal TextBox SqlDatabaseTextBox;
        /// <summary>
        /// Items carry the Tag values "Windows" and "SqlServer" beside their display text.
        /// </summary>
        internal ComboBox SqlAuthTypeComboBox;
        internal TextBlock SqlUsernameLabel;
        internal TextBox SqlUsernameTextBox;
        internal TextBlock SqlPasswordLabel;
        internal PasswordBox SqlPasswordBox;
        internal ComboBox SqlTableComboBox;
        internal Button BtnTestSqlConnection;
        internal Button BtnCustomSql;
        internal TextBlock SqlConnectionStatusLabel;

        internal StackPanel PostgresConfigPanel;
        internal TextBox PgHostTextBox;
        internal TextBox PgPortTextBox;
        internal TextBox PgDatabaseTextBox;
        internal TextBox PgUsernameTextBox;
        internal PasswordBox PgPasswordBox;
        internal ComboBox PgTableComboBox;
        internal Button BtnTestPgConnection;
        internal Button BtnPgCustomSql;
        internal TextBlock PgConnectionStatusLabel;

        internal StackPanel AccessConfigPanel;
        internal TextBlock AccessFilePathLabel;
        internal ComboBox AccessTableComboBox;
        internal Button BtnAccessCustomSql;
        internal TextBlock AccessConnectionStatusLabel;

        internal StackPanel MySqlConfigPanel;
        internal TextBox MySqlHostTextBox;
        internal TextBox MySqlPortTextBox;
        internal TextBox MySqlDatabaseTextBox;
        internal TextBox MySqlUsernameTextBox;
        internal PasswordBox MySqlPasswordBox;
        internal ComboBox MySqlTableComboBox;
        internal Button BtnTestMySqlConnection;
        internal Button BtnMySqlCustomSql;
        internal TextBlock MySqlConnectionStatusLabel;

        internal StackPanel SqliteConfigPanel;
        internal TextBlock SqliteFilePathLabel;
        internal ComboBox SqliteTableComboBox;
        internal Button BtnSqliteCustomSql;
        internal TextBlock SqliteConnectionStatusLabel;

        internal StackPanel OdbcConfigPanel;
        internal TextBox OdbcConnectionStringTextBox;
        internal ComboBox OdbcTableComboBox;
        internal Button BtnTestOdbcConnection;
        internal Button BtnOdbcCustomSql;
        internal TextBlock OdbcConnectionStatusLabel;

        internal StackPanel GoogleSheetsConfigPanel;
        internal TextBox GoogleSheetsUrlTextBox;
        internal ComboBox GoogleSheetsSheetComboBox;
        internal Button BtnConnectGoogleSheetsPublic;
        internal Button BtnConnectGoogleSheetsOAuth;
        internal TextBlock GoogleSheetsConnectionStatusLabel;

        internal StackPanel OtherConfigPanel;
        internal TextBlock SelectedFileLabel;

        internal Border Step2Border;
        internal Button BtnConfigureColumns;
        internal TextBlock ColumnsConfiguredLabel;

        internal Border Step3Border;
        /// <summary>
        /// Snaps to whole numbers from 0 to 100; the start value of 80 matches ThresholdLabel's
        /// initial "80%".
        /// </summary>
        internal Slider ThresholdSlider;
        internal TextBlock ThresholdLabel;
        internal Button BtnAdvancedOptions;
        internal CheckBox IncludeExactMatchesCheckBox;
        internal TextBlock AdvancedOptionsLabel;

        internal Border Step4Border;
        /// <summary>
        /// Both output radios share GroupName "OutputFormat", with Excel checked at start.
        /// </summary>
        internal RadioButton OutputExcelRadio;
        internal RadioButton OutputCsvRadio;

        internal Border Step5Border;
        internal Button BtnFindDuplicates;
        internal Button BtnOpenResults;
        internal Button BtnReviewDuplicates;
        internal Button BtnCancel;
        internal Button BtnReset;
        internal StackPanel ProgressPanel;
        internal TextBlock ProgressLabel;
        internal ProgressBar ProcessingProgressBar;
        internal TextBlock StatusMessageLabel;
        internal Border ResultsPanel;
        internal TextBlock ResultsSummaryLabel;

        /// <summary>
        /// Several handlers are attached only after their control's start value is set (slider
        /// Value 80, combo SelectedIndex 0), so those initial settings do not fire handlers while
        /// later fields are still null. UpdateStepStates runs last, once every step border exists.
        /// </summary>
        private void InitializeComponent()
        {
            var mainPanel = new StackPanel { Margin = new Thickness(16) };

            // Header
            TitleLabel = new TextBlock { FontSize = 20, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
            LockIcon = CreateButton("Lock", OnLockIconClicked);
            var headerButtons = CreateButtonRow(
                CreateButton("Playground", OnPlaygroundClicked),
                CreateButton("Support", OnSupportClicked),
                LockIcon,
                CreateButton("Settings", OnSettingsClicked),
                CreateButton("Help", OnHelpClicked));
            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            DockPanel.SetDock(headerButtons, Dock.Right);
            header.Children.Add(headerButtons);
            header.Children.Add(TitleLabel);
            mainPanel.Children.Add(header);

            // Step 1: data source
            DataSourceExcel = CreateDataSourceRadio("Excel", OnDataSourceChanged);
            DataSourceCsv = CreateDataSourceRadio("CSV", OnDataSourceChanged);
            DataSourceSqlServer = CreateDataSourceRadio("SQL Server", OnDataSourceChanged);
            DataSourcePostgres = CreateDataSourceRadio("PostgreSQL", OnDataSourceChanged);
            DataSourceAccess = CreateDataSourceRadio("Access", OnDataSourceChanged);
            DataSourceMySql = CreateDataSourceRadio("MySQL", OnDataSourceChanged);
            DataSourceSqlite = CreateDataSourceRadio("SQLite", OnDataSourceChanged);
            DataSourceOdbc = CreateDataSourceRadio("ODBC", OnDataSourceChanged);
            DataSourceGoogleSheets = CreateDataSourceRadio("Google Sheets", OnDataSourceChanged);
            var dataSourceRow = new WrapPanel();
            dataSourceRow.Children.Add(DataSourceExcel);
            dataSourceRow.Children.Add(DataSourceCsv);
            dataSourceRow.Children.Add(DataSourceSqlServer);
            dataSourceRow.Children.Add(DataSourcePostgres);
            dataSourceRow.Children.Add(DataSourceAccess);
            dataSourceRow.Children.Add(DataSourceMySql);
            dataSourceRow.Children.Add(DataSourceSqlite);
            dataSourceRow.Children.Add(DataSourceOdbc);
            dataSourceRow.Children.Add(DataSourceGoogleSheets);

            // Excel
            ExcelFilePathLabel = new TextBlock();
            ExcelSheetComboBox = new ComboBox();
            ExcelSheetComboBox.SelectionChanged += OnExcelSheetChanged;
            ExcelConfigPanel = CreateConfigPanel(
                CreateCaption("Excel file"),
                ExcelFilePathLabel,
                CreateButtonRow(CreateButton("Browse...", OnBrowseExcelClicked)),
                CreateCaption("Sheet"),
                ExcelSheetComboBox);

            // CSV
            CsvFilePathLabel = new TextBlock();
            CsvDelimiterComboBox = new ComboBox();
            CsvDelimiterComboBox.Items.Add(new ComboBoxItem { Content = "Comma (,)", Tag = "," });
            CsvDelimiterComboBox.Items.Add(new ComboBoxItem { Content = "Semicolon (;)", Tag = ";" });
            CsvDelimiterComboBox.Items.Add(new ComboBoxItem { Content = "Tab", Tag = "\t" });
            CsvDelimiterComboBox.Items.Add(new ComboBoxItem { Content = "Pipe (|)", Tag = "|" });
            CsvDelimiterComboBox.SelectedIndex = 0;
            CsvDelimiterComboBox.SelectionChanged += OnCsvDelimiterChanged;
            CsvConfigPanel = CreateConfigPanel(
                CreateCaption("CSV file"),
                CsvFilePathLabel,
                CreateButtonRow(CreateButton("Browse...", OnBrowseCsvClicked)),
                CreateCaption("Delimiter"),
                CsvDelimiterComboBox);

            // SQL Server
            SqlServerNameTextBox = new TextBox();
            SqlDatabaseTextBox = new TextBox();
            SqlAuthTypeComboBox = new ComboBox();
            SqlAuthTypeComboBox.Items.Add(new ComboBoxItem { Content = "Windows Authentication", Tag = "Windows" });
            SqlAuthTypeComboBox.Items.Add(new ComboBoxItem { Content = "SQL Server Authentication", Tag = "SqlServer" });
            SqlAuthTypeComboBox.SelectedIndex = 0;
            SqlUsernameLabel = CreateCaption("Username");
            SqlUsernameTextBox = new TextBox();
            SqlPasswordLabel = CreateCaption("Password");
            SqlPasswordBox = new PasswordBox();
            SqlTableComboBox = new ComboBox();
            SqlTableComboBox.SelectionChanged += OnSqlTableChanged;
            BtnTestSqlConnection = CreateButton("Test Connection", BtnTestSqlConnection_Click);
            BtnCustomSql = CreateButton("Custom SQL...", OnCustomSqlClicked);
            SqlConnectionStatusLabel = new TextBlock();
            SqlServerConfigPanel = CreateConfigPanel(
                CreateCaption("Server"),
                SqlServerNameTextBox,
                CreateCaption("Database"),
                SqlDatabaseTextBox,
                CreateCaption("Authentication"),
                SqlAuthTypeComboBox,
                SqlUsernameLabel,
                SqlUsernameTextBox,
                SqlPasswordLabel,
                SqlPasswordBox,
                CreateCaption("Table"),
                SqlTableComboBox,
                CreateButtonRow(BtnTestSqlConnection, BtnCustomSql),
                SqlConnectionStatusLabel);
            SqlAuthTypeComboBox.SelectionChanged += OnSqlAuthTypeChanged;

            // PostgreSQL
            PgHostTextBox = new TextBox();
            PgPortTextBox = new TextBox();
            PgDatabaseTextBox = new TextBox();
            PgUsernameTextBox = new TextBox();
            PgPasswordBox = new PasswordBox();
            PgTableComboBox = new ComboBox();
            PgTableComboBox.SelectionChanged += OnPgTableChanged;
            BtnTestPgConnection = CreateButton("Test Connection", OnTestPgConnectionClicked);
            BtnPgCustomSql = CreateButton("Custom SQL...", OnPgCustomSqlClicked);
            PgConnectionStatusLabel = new TextBlock();
            PostgresConfigPanel = CreateConfigPanel(
                CreateCaption("Host"),
                PgHostTextBox,
                CreateCaption("Port"),
                PgPortTextBox,
                CreateCaption("Database"),
                PgDatabaseTextBox,
                CreateCaption("Username"),
                PgUsernameTextBox,
                CreateCaption("Password"),
                PgPasswordBox,
                CreateCaption("Table"),
                PgTableComboBox,
                CreateButtonRow(BtnTestPgConnection, BtnPgCustomSql),
                PgConnectionStatusLabel);

            // Access
            AccessFilePathLabel = new TextBlock();
            AccessTableComboBox = new ComboBox();
            AccessTableComboBox.SelectionChanged += OnAccessTableChanged;
            BtnAccessCustomSql = CreateButton("Custom SQL...", OnAccessCustomSqlClicked);
            AccessConnectionStatusLabel = new TextBlock();
            AccessConfigPanel = CreateConfigPanel(
                CreateCaption("Access database"),
                AccessFilePathLabel,
                CreateButtonRow(CreateButton("Browse...", OnBrowseAccessClicked)),
                CreateCaption("Table"),
                AccessTableComboBox,
                CreateButtonRow(BtnAccessCustomSql),
                AccessConnectionStatusLabel);

            // MySQL
            MySqlHostTextBox = new TextBox();
            MySqlPortTextBox = new TextBox();
            MySqlDatabaseTextBox = new TextBox();
            MySqlUsernameTextBox = new TextBox();
            MySqlPasswordBox = new PasswordBox();
            MySqlTableComboBox = new ComboBox();
            MySqlTableComboBox.SelectionChanged += OnMySqlTableChanged;
            BtnTestMySqlConnection = CreateButton("Test Connection", OnTestMySqlConnectionClicked);
            BtnMySqlCustomSql = CreateButton("Custom SQL...", OnMySqlCustomSqlClicked);
            MySqlConnectionStatusLabel = new TextBlock();
            MySqlConfigPanel = CreateConfigPanel(
                CreateCaption("Host"),
                MySqlHostTextBox,
                CreateCaption("Port"),
                MySqlPortTextBox,
                CreateCaption("Database"),
                MySqlDatabaseTextBox,
                CreateCaption("Username"),
                MySqlUsernameTextBox,
                CreateCaption("Password"),
                MySqlPasswordBox,
                CreateCaption("Table"),
                MySqlTableComboBox,
                CreateButtonRow(BtnTestMySqlConnection, BtnMySqlCustomSql),
                MySqlConnectionStatusLabel);

            // SQLite
            SqliteFilePathLabel = new TextBlock();
            SqliteTableComboBox = new ComboBox();
            SqliteTableComboBox.SelectionChanged += OnSqliteTableChanged;
            BtnSqliteCustomSql = CreateButton("Custom SQL...", OnSqliteCustomSqlClicked);
            SqliteConnectionStatusLabel = new TextBlock();
            SqliteConfigPanel = CreateConfigPanel(
                CreateCaption("SQLite database"),
                SqliteFilePathLabel,
                CreateButtonRow(CreateButton("Browse...", OnBrowseSqliteClicked)),
                CreateCaption("Table"),
                SqliteTableComboBox,
                CreateButtonRow(BtnSqliteCustomSql),
                SqliteConnectionStatusLabel);

            // ODBC
            OdbcConnectionStringTextBox = new TextBox();
            OdbcTableComboBox = new ComboBox();
            OdbcTableComboBox.SelectionChanged += OnOdbcTableChanged;
            BtnTestOdbcConnection = CreateButton("Test Connection", OnTestOdbcConnectionClicked);
            BtnOdbcCustomSql = CreateButton("Custom SQL...", OnOdbcCustomSqlClicked);
            OdbcConnectionStatusLabel = new TextBlock();
            OdbcConfigPanel = CreateConfigPanel(
                CreateCaption("Connection string"),
                OdbcConnectionStringTextBox,
                CreateCaption("Table"),
                OdbcTableComboBox,
                CreateButtonRow(BtnTestOdbcConnection, BtnOdbcCustomSql),
                OdbcConnectionStatusLabel);

            // Google Sheets
            GoogleSheetsUrlTextBox = new TextBox();
            GoogleSheetsSheetComboBox = new ComboBox();
            GoogleSheetsSheetComboBox.SelectionChanged += OnGoogleSheetsSheetChanged;
            BtnConnectGoogleSheetsPublic = CreateButton("Connect (Public)", OnConnectGoogleSheetsPublicClicked);
            BtnConnectGoogleSheetsOAuth = CreateButton("Connect (Sign in)", OnConnectGoogleSheetsOAuthClicked);
            GoogleSheetsConnectionStatusLabel = new TextBlock();
            GoogleSheetsConfigPanel = CreateConfigPanel(
                CreateCaption("Spreadsheet URL"),
                GoogleSheetsUrlTextBox,
                CreateCaption("Sheet"),
                GoogleSheetsSheetComboBox,
                CreateButtonRow(BtnConnectGoogleSheetsPublic, BtnConnectGoogleSheetsOAuth),
                GoogleSheetsConnectionStatusLabel);

            // Other
            OtherConfigPanel = CreateConfigPanel();

            var configPanels = new StackPanel();
            configPanels.Children.Add(ExcelConfigPanel);
            configPanels.Children.Add(CsvConfigPanel);
            configPanels.Children.Add(SqlServerConfigPanel);
            configPanels.Children.Add(PostgresConfigPanel);
            configPanels.Children.Add(AccessConfigPanel);
            configPanels.Children.Add(MySqlConfigPanel);
            configPanels.Children.Add(SqliteConfigPanel);
            configPanels.Children.Add(OdbcConfigPanel);
            configPanels.Children.Add(GoogleSheetsConfigPanel);
            configPanels.Children.Add(OtherConfigPanel);
            DataSourceConfigPanel = new Border { Child = configPanels, Margin = new Thickness(0, 8, 0, 0) };

            var step1Content = new StackPanel();
            step1Content.Children.Add(dataSourceRow);
            step1Content.Children.Add(DataSourceConfigPanel);
            // The status line sits below the config panels, so it shows with every source.
            SelectedFileLabel = new TextBlock { Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
            step1Content.Children.Add(SelectedFileLabel);
            mainPanel.Children.Add(CreateStepBorder("1. Select data source", step1Content));

            // Step 2: columns
            BtnConfigureColumns = CreateButton("Configure Columns...", OnConfigureColumnsClicked);
            ColumnsConfiguredLabel = new TextBlock();
            var step2Content = new StackPanel();
            step2Content.Children.Add(CreateButtonRow(BtnConfigureColumns));
            step2Content.Children.Add(ColumnsConfiguredLabel);
            Step2Border = CreateStepBorder("2. Configure columns", step2Content);
            mainPanel.Children.Add(Step2Border);

            // Step 3: matching options
            ThresholdSlider = new Slider { Minimum = 0, Maximum = 100, Value = 80, TickFrequency = 1, IsSnapToTickEnabled = true };
            ThresholdLabel = new TextBlock { Text = "80%" };
            BtnAdvancedOptions = CreateButton("Advanced Options...", OnAdvancedOptionsClicked);
            IncludeExactMatchesCheckBox = new CheckBox { Content = "Include exact matches", Margin = new Thickness(0, 6, 0, 0) };
            AdvancedOptionsLabel = new TextBlock();
            var step3Content = new StackPanel();
            step3Content.Children.Add(CreateCaption("Similarity threshold"));
            step3Content.Children.Add(ThresholdSlider);
            step3Content.Children.Add(ThresholdLabel);
            step3Content.Children.Add(CreateButtonRow(BtnAdvancedOptions));
            step3Content.Children.Add(IncludeExactMatchesCheckBox);
            step3Content.Children.Add(AdvancedOptionsLabel);
            Step3Border = CreateStepBorder("3. Matching options", step3Content);
            mainPanel.Children.Add(Step3Border);
            ThresholdSlider.ValueChanged += OnThresholdChanged;
            IncludeExactMatchesCheckBox.Checked += OnIncludeExactMatchesChanged;
            IncludeExactMatchesCheckBox.Unchecked += OnIncludeExactMatchesChanged;

            // Step 4: output format
            OutputExcelRadio = new RadioButton { Content = "Excel", GroupName = "OutputFormat", IsChecked = true, Margin = new Thickness(0, 0, 12, 0) };
            OutputCsvRadio = new RadioButton { Content = "CSV", GroupName = "OutputFormat" };
            Step4Border = CreateStepBorder("4. Output format", CreateButtonRow(OutputExcelRadio, OutputCsvRadio));
            mainPanel.Children.Add(Step4Border);

            // Step 5: run
            BtnFindDuplicates = CreateButton("Find Duplicates", OnFindDuplicatesClicked);
            BtnOpenResults = CreateButton("Open Results", OnOpenResultsClicked);
            BtnReviewDuplicates = CreateButton("Review Duplicates", OnReviewDuplicatesClicked);
            BtnCancel = CreateButton("Cancel", OnCancelClicked);
            BtnReset = CreateButton("Reset", OnResetClicked);
            // Open Results, Review Duplicates and Cancel show only once a run or a restored
            // session gives them something to act on.
            BtnOpenResults.Visibility = Visibility.Collapsed;
            BtnReviewDuplicates.Visibility = Visibility.Collapsed;
            BtnCancel.Visibility = Visibility.Collapsed;

            ProgressLabel = new TextBlock();
            ProcessingProgressBar = new ProgressBar { Height = 16, Margin = new Thickness(0, 4, 0, 0) };
            ProgressPanel = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 0) };
            ProgressPanel.Children.Add(ProgressLabel);
            ProgressPanel.Children.Add(ProcessingProgressBar);

            StatusMessageLabel = new TextBlock { Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };

            ResultsSummaryLabel = new TextBlock { TextWrapping = TextWrapping.Wrap };
            ResultsPanel = new Border { Child = ResultsSummaryLabel, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 0) };

            var step5Content = new StackPanel();
            step5Content.Children.Add(CreateButtonRow(BtnFindDuplicates, BtnOpenResults, BtnReviewDuplicates, BtnCancel, BtnReset));
            step5Content.Children.Add(ProgressPanel);
            step5Content.Children.Add(StatusMessageLabel);
            step5Content.Children.Add(ResultsPanel);
            Step5Border = CreateStepBorder("5. Find duplicates", step5Content);
            mainPanel.Children.Add(Step5Border);

            // With no source loaded, steps 2 to 5 start disabled, as ResetFileSelection leaves them.
            Step2Border.Opacity = 0.5;
            Step2Border.IsEnabled = false;
            UpdateStepStates();

            Content = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = mainPanel
            };
        }

        private static TextBlock CreateCaption(string text)
        {
            // The top margin of 8 spaces each caption away from the field above it.
            return new TextBlock { Text = text, Margin = new Thickness(0, 8, 0, 2) };
        }

        private static Button CreateButton(string content, RoutedEventHandler onClick)
        {
            var button = new Button { Content = content, Margin = new Thickness(0, 4, 6, 0), Padding = new Thickness(10, 4, 10, 4) };
            // Callers pass the Click handler here, so a button is created and wired in one
            // expression.
            button.Click += onClick;
            return button;
        }

        private static RadioButton CreateDataSourceRadio(string content, RoutedEventHandler onChecked)
        {
            var radio = new RadioButton { Content = content, GroupName = "DataSource", Margin = new Thickness(0, 0, 12, 4) };
            // Only Checked is subscribed; the radio losing its check raises no call.
            radio.Checked += onChecked;
            return radio;
        }

        private static StackPanel CreateButtonRow(params UIElement[] children)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var child in children)
                row.Children.Add(child);
            return row;
        }

        private static StackPanel CreateConfigPanel(params UIElement[] children)
        {
            // Starts collapsed, so no settings panel shows until something makes it visible.
            var panel = new StackPanel { Visibility = Visibility.Collapsed };
            foreach (var child in children)
                panel.Children.Add(child);
            return panel;
        }

        private static Border CreateStepBorder(string title, UIElement content)
        {
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
            panel.Children.Add(content);
            return new Border
            {
                BorderBrush = Brushes.LightGray,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 12),
                Child = panel
            };
        }

        /// <summary>
        /// Days fold into the hour count, for example 26 hours gives "26h 0m 0s". For 3725 seconds
        /// the result is "1h 2m 5s", and for 125 seconds it is "2m 5s". Fractions are dropped, so
        /// 45.9 seconds gives "45s". A negative span fails both tests and gives only its Seconds
        /// part.
        /// </summary>
        internal static string FormatTimeSpan(TimeSpan ts)
        {
            if (ts.TotalHours >= 1)
                return $"{(int)ts.TotalHours}h {ts.Minutes}m {ts.Seconds}s";
            if (ts.TotalMinutes >= 1)
                return $"{(int)ts.TotalMinutes}m {ts.Seconds}s";
            return $"{ts.Seconds}s";
        }

        private async Task LoadCsvFileAsync(string filePath)
        {
            try
            {
                // The path and type are stored before loading columns, so they stay set even if
                // the load throws.
                _selectedFilePath = filePath;
                _fileType = "CSV";
                CsvFilePathLabel.Text = Path.GetFileName(filePath);
                var selectedItem = CsvDelimiterComboBox.SelectedItem as ComboBoxItem;
                // Falls back to a comma when no item is selected or the item has no Tag.
                _csvDelimiter = selectedItem?.Tag?.ToString() ?? ",";
                // Awaited inside the try, so an exception from the asynchronous column load is
                // also caught and shown.
                await LoadColumnsFromCsv();
            }
            catch (Exception ex)
            {
                ShowError("Error", "Error loading CSV file: " + ex.Message);
            }
        }
    }
}
