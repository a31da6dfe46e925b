/*
 * Reads records from the chosen data source and handles the main window's secondary buttons and
 * option changes. ShowDataSourceLoadingAsync and HideDataSourceLoading bracket each read with a
 * counter, so the busy state lasts until the last of any nested reads ends.
 * LoadDataFromSourceAsync builds a source from _fileType and that source's fields, connects, and
 * returns either a custom query's rows or the chosen table's rows. After a run,
 * SaveDedupeResultsForReviewAsync stores the result as a review session and writes its id and the
 * results path into the app state. OnReviewDuplicatesClicked reads that session back, and
 * OnResetClicked clears it. Several handlers persist the window's state through
 * SaveCurrentStateAsync after a change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using DalteTec.DataAccess.Abstractions;
using DalteTec.DataAccess.Sources;
using DalteTec.Desktop.Services;
using DalteTec.Desktop.Views;

namespace DalteTec.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// How many source reads are under way; a nested read (a sheet chosen while its file loads)
    /// keeps the busy state until the outer one ends.
    /// </summary>
    private int _dataSourceLoadingCount;

    /// <summary>Shows the busy state while a data source is read, and lets the window paint it.</summary>
    private async Task ShowDataSourceLoadingAsync(string message)
    {
        // The count goes up before any control changes, and each call needs one matching
        // HideDataSourceLoading.
        _dataSourceLoadingCount++;
        StatusMessageLabel.Text = message;
        DataSourceConfigPanel.IsEnabled = false;
        Mouse.OverrideCursor = Cursors.Wait;
        // An empty callback queued at Render priority completes only after the pending layout and
        // render work has run. The status text and the wait cursor are therefore on screen before
        // the caller starts a long read.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
    }

    /// <summary>Ends the busy state; harmless when no read was shown.</summary>
    private void HideDataSourceLoading()
    {
        // At zero the counter is left alone, so an extra call never drives it negative. Otherwise
        // it is decremented, and the controls are restored only when it reaches zero. Example:
        // after two Show calls, the first Hide leaves 1 and returns; the second takes it to 0 and
        // clears the busy state.
        if (_dataSourceLoadingCount == 0 || --_dataSourceLoadingCount > 0)
            return;
        StatusMessageLabel.Text = "";
        DataSourceConfigPanel.IsEnabled = true;
        // Null removes the override, so each control shows its own cursor again.
        Mouse.OverrideCursor = null;
    }

    /// <summary>
    /// Reads a sheet's header row through GoogleSheetsDataSource; runs on a worker thread, so it
    /// touches no control. The resolved input is the spreadsheet's title.
    /// </summary>
    private static async Task<(IReadOnlyList<string> headers, string resolvedInput)> LoadGoogleSheetsColumns(
        string spreadsheetId, string sheet, bool useOAuth, (string clientId, string clientSecret) credentials)
    {
        // The public factory or the OAuth factory is chosen by the flag. The using disposes the
        // source when the method returns, including when the connect or the read throws.
        using var dataSource = useOAuth
            ? GoogleSheetsDataSource.CreateWithOAuth(spreadsheetId, credentials.clientId, credentials.clientSecret)
            : GoogleSheetsDataSource.CreatePublic(spreadsheetId);
        await dataSource.ConnectAsync();
        var headers = await dataSource.GetColumnsAsync(sheet);
        // Name is read only after ConnectAsync has run.
        return (headers, dataSource.Name);
    }

    /// <summary>
    /// Reads every record of the chosen source: the custom SQL when one is set, else the table.
    /// Runs on a worker thread, so it reads fields only.
    /// </summary>
    private async Task<List<DataRecord>> LoadDataFromSourceAsync(CancellationToken cancellationToken)
    {
        (IDataSource source, string table, string? customSql) = _fileType switch
        {
            "EXCEL" => ((IDataSource)new ExcelDataSource(_selectedFilePath), _selectedSheet, (string?)null),
            "CSV" => ((IDataSource)new CsvDataSource(_selectedFilePath, _csvDelimiter.Length > 0 ? _csvDelimiter[0] : ','),
                Path.GetFileName(_selectedFilePath), (string?)null),
            "SQLSERVER" => ((IDataSource)new SqlServerDataSource(_sqlConnectionString), _sqlSelectedTable, _customSqlQuery),
            "POSTGRES" => ((IDataSource)new PostgresDataSource(_pgConnectionString), _pgSelectedTable, _pgCustomSqlQuery),
            "ACCESS" => ((IDataSource)new AccessDataSource(_accessFilePath), _accessSelectedTable, _accessCustomSqlQuery),
            "MYSQL" => ((IDataSource)new MySqlDataSource(_mySqlConnectionString), _mySqlSelectedTable, _mySqlCustomSqlQuery),
            "SQLITE" => ((IDataSource)new SqliteDataSource(_sqliteFilePath), _sqliteSelectedTable, _sqliteCustomSqlQuery),
            "ODBC" => ((IDataSource)new OdbcDataSource(_odbcConnectionString), _odbcSelectedTable, _odbcCustomSqlQuery),
            "GOOGLESHEETS" => ((IDataSource)(_googleSheetsIsPublic
                ? GoogleSheetsDataSource.CreatePublic(_googleSheetsSpreadsheetUrl)
                : CreateGoogleSheetsWithOAuth()), _googleSheetsSelectedSheet, (string?)null),
            _ => throw new InvalidOperationException($"Unknown data source: {_fileType}")
        };

        // The switch above maps _fileType to a source, the table or sheet to read, and an optional
        // custom SQL. Excel, CSV and Google Sheets never carry SQL. CSV uses the file name as its
        // table and the delimiter's first character, or a comma when the delimiter is empty. An
        // unknown type throws before any source is created. The using disposes the source on every
        // path out of the block.
        using (source)
        {
            await source.ConnectAsync(cancellationToken);
            // A null, empty or whitespace query reads the table. Otherwise only the six SQL source
            // types run the query, and any other source type falls back to reading the table.
            IReadOnlyList<DataRecord> records = string.IsNullOrWhiteSpace(customSql)
                ? await source.ReadRecordsAsync(table, cancellationToken)
                : source switch
                {
                    SqlServerDataSource s => await s.ExecuteCustomQueryAsync(customSql, cancellationToken),
                    PostgresDataSource s => await s.ExecuteCustomQueryAsync(customSql, cancellationToken),
                    AccessDataSource s => await s.ExecuteCustomQueryAsync(customSql, cancellationToken),
                    MySqlDataSource s => await s.ExecuteCustomQueryAsync(customSql, cancellationToken),
                    SqliteDataSource s => await s.ExecuteCustomQueryAsync(customSql, cancellationToken),
                    OdbcDataSource s => await s.ExecuteCustomQueryAsync(customSql, cancellationToken),
                    _ => await source.ReadRecordsAsync(table, cancellationToken)
                };
            // ToList builds a new List from the returned records, in the type the caller expects.
            return records.ToList();
        }
    }

    /// <summary>
    /// Used by LoadDataFromSourceAsync when the sheet is not public; the credentials come from
    /// GetGoogleOAuthCredentials.
    /// </summary>
    private GoogleSheetsDataSource CreateGoogleSheetsWithOAuth()
    {
        var (clientId, clientSecret) = GetGoogleOAuthCredentials();
        return GoogleSheetsDataSource.CreateWithOAuth(_googleSheetsSpreadsheetUrl, clientId, clientSecret);
    }

    /// <summary>The folder for results files, under the app-data directory; made when missing.</summary>
    private string GetResultsDirectory()
    {
        // When no app state service was given, a new AppStateService is made only to supply the
        // app-data path.
        var appState = _appStateService ?? new AppStateService();
        // CreateDirectory also returns the folder when it already exists, so one call both makes
        // and resolves the path.
        return Directory.CreateDirectory(Path.Combine(appState.GetAppDataDirectory(), "Results")).FullName;
    }

    private void OnPlaygroundClicked(object sender, RoutedEventArgs e)
    {
        new PlaygroundWindow(_serviceProvider) { Owner = this }.ShowDialog();
    }

    private async void OnAdvancedOptionsClicked(object sender, RoutedEventArgs e)
    {
        // Only search columns go to the dialog, so only they can come back edited.
        var searchColumns = _columnConfigurations.Where(c => c.IsSearchColumn).ToList();
        var window = new AdvancedOptionsWindow(searchColumns, _serviceProvider) { Owner = this };
        // Cancelling, or closing without saving, leaves the configurations and the label
        // unchanged.
        if (window.ShowDialog() != true || !window.WasSaved)
            return;

        // The window edits copies: each saved copy replaces its column.
        foreach (var edited in window.SearchColumns)
        {
            // Matching is by column name. An edited copy whose name is no longer in the list is
            // dropped.
            var index = _columnConfigurations.FindIndex(c => c.ColumnName == edited.ColumnName);
            if (index >= 0)
                _columnConfigurations[index] = edited;
        }
        AdvancedOptionsLabel.Text = "Advanced options configured";
        await SaveCurrentStateAsync();
    }

    private async void OnThresholdChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The format rounds to a whole percent; for example, 79.6 shows as "80%".
        ThresholdLabel.Text = $"{ThresholdSlider.Value:0}%";
        // Nothing is saved while _isInitializing is set, so changes made during set-up are not
        // written back.
        if (!_isInitializing)
            await SaveCurrentStateAsync();
    }

    private async void OnIncludeExactMatchesChanged(object sender, RoutedEventArgs e)
    {
        // The same guard as the threshold handler: nothing is saved while _isInitializing is set.
        if (!_isInitializing)
            await SaveCurrentStateAsync();
    }

    private void OnOpenResultsClicked(object sender, RoutedEventArgs e)
    {
        // The path may be restored from an earlier session, so it is checked to exist before the
        // launch.
        if (string.IsNullOrEmpty(_lastResultsFilePath) || !File.Exists(_lastResultsFilePath))
        {
            ShowError("Open Results", "The results file no longer exists.");
            return;
        }
        // UseShellExecute opens the file with the application registered for its extension.
        Process.Start(new ProcessStartInfo(_lastResultsFilePath) { UseShellExecute = true });
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        // No token source means no run is in progress.
        if (_cancellationTokenSource == null)
            return;
        // Disabling the button stops repeat clicks while the cancel takes effect.
        BtnCancel.IsEnabled = false;
        StatusMessageLabel.Text = "Cancelling...";
        // Cancel only signals the token; work stops where it checks that token.
        _cancellationTokenSource.Cancel();
    }

    /// <summary>Starts the workflow over: no source, no columns, no results or review session.</summary>
    private async void OnResetClicked(object sender, RoutedEventArgs e)
    {
        // ResetFileSelection clears the source choice; the fields below drop the last run's
        // outputs.
        ResetFileSelection();
        _lastResultsFilePath = null;
        _hasResults = false;
        _currentReviewSessionId = null;
        _lastDedupeResult = null;
        _lastDedupeRecords = null;
        ResultsSummaryLabel.Text = "";
        StatusMessageLabel.Text = "";
        ResultsPanel.Visibility = Visibility.Collapsed;
        ProgressPanel.Visibility = Visibility.Collapsed;
        BtnOpenResults.Visibility = Visibility.Collapsed;
        BtnReviewDuplicates.Visibility = Visibility.Collapsed;
        BtnReset.Visibility = Visibility.Collapsed;
        // Step states are recomputed only after every field above has been cleared, so this call
        // must come after them.
        UpdateStepStates();
        // Awaited last, after every field and panel has been reset.
        await ClearPersistedReviewSessionAsync();
    }

    /// <summary>
    /// Saves a finished run as a review session and offers the review; the session and the
    /// results file are kept in the app state for the next start.
    /// </summary>
    private async Task SaveDedupeResultsForReviewAsync(DuplicateFinderResult result, List<DataRecord> records, double threshold)
    {
        // Without a registered review database, the run keeps its shown results but gets no review
        // session.
        if (_serviceProvider.GetService(typeof(IReviewDatabaseService)) is not IReviewDatabaseService reviewDatabase)
            return;
        try
        {
            // File sources record their path; the other sources record only the type name. For
            // example, a CSV run stores its file path, while a MySQL run stores "MYSQL".
            var source = _fileType is "EXCEL" or "CSV" ? _selectedFilePath : _fileType;
            _currentReviewSessionId = await reviewDatabase.CreateSessionAsync(
                result, records, source ?? "", _fileType, threshold, _columnConfigurations);
            // The button appears only once the session exists.
            BtnReviewDuplicates.Visibility = Visibility.Visible;

            if (_appStateService != null)
            {
                // The current state is read and only two fields are changed, so the other saved
                // settings are kept.
                var state = await _appStateService.GetStateAsync();
                state.LastReviewSessionId = _currentReviewSessionId;
                state.LastResultsFilePath = _lastResultsFilePath;
                await _appStateService.SaveStateAsync(state);
            }
        }
        catch (Exception ex)
        {
            // A failure in the database or in saving the state becomes a message and goes no
            // further.
            _messageService?.AddError($"Could not save the results for review: {ex.Message}");
        }
    }

    private async void OnReviewDuplicatesClicked(object sender, RoutedEventArgs e)
    {
        // There is nothing to review until a session id is set.
        if (string.IsNullOrEmpty(_currentReviewSessionId))
            return;

        // The window is modal, so the progress read below runs after it closes and reflects what
        // was reviewed there.
        new DuplicateReviewWindow(_serviceProvider, _currentReviewSessionId) { Owner = this }.ShowDialog();

        try
        {
            // If the service is not registered, the cast yields null, and the call below throws
            // into the catch.
            var reviewDatabase = (IReviewDatabaseService)_serviceProvider.GetService(typeof(IReviewDatabaseService))!;
            var session = await reviewDatabase.GetSessionAsync(_currentReviewSessionId);
            // A session that no longer exists leaves the summary as it was.
            if (session == null)
                return;
            var progress = await reviewDatabase.GetProgressAsync(_currentReviewSessionId);
            // For example, 12 groups needing review with 5 reviewed reads "Previous session: 12
            // groups to review (5 reviewed)."
            ResultsSummaryLabel.Text = $"Previous session: {session.NeedsReviewCount} groups to review ({progress.GroupsReviewed} reviewed). Click 'Review Duplicates' to continue.";
        }
        catch (Exception ex)
        {
            _messageService?.AddError($"Could not read the review progress: {ex.Message}");
        }
    }
}
